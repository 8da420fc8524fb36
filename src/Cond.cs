/*
 * Turns a JSON condition token into a tree of CondNode objects. Strings become named references,
 * booleans become constants, and arrays and multi-key objects become conjunctions. Each object key
 * picks either a combinator or a leaf test. Anything it does not recognise becomes a CondUnknown
 * holding a description, so parsing never stops on bad input. Parse and ParseProperty call each
 * other, directly and through AddItems, so the depth of the tree follows the nesting of the JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Exuvia
{
    internal static class Cond
    {
        // null — «без условия» (const true)
        internal static CondNode Parse(JToken token)
        {
            if (token == null) return new CondConst(true);

            switch (token.Type)
            {
                case JTokenType.String:
                    // The string is kept only as a name; nothing here checks that the name exists.
                    return new CondNamed { Name = (string)token };
                case JTokenType.Boolean:
                    return new CondConst((bool)token);
                case JTokenType.Array:
                {
                    // An array means every element must hold: ["a", {"scene":"X"}] gives a CondAll
                    // of a named node and a scene leaf.
                    var all = new CondAll();
                    foreach (JToken it in (JArray)token)
                    {
                        all.Items.Add(Parse(it));
                    }
                    return all;
                }
                case JTokenType.Object:
                {
                    var all = new CondAll();
                    foreach (JProperty p in ((JObject)token).Properties())
                    {
                        all.Items.Add(ParseProperty(p));
                    }
                    // A one-key object such as {"not":"a"} returns that key's node directly
                    // instead of a one-item CondAll; several keys are ANDed together.
                    return all.Items.Count == 1 ? all.Items[0] : all;
                }
            }

            // JSON null, numbers and other token types end up here; only a C# null reference
            // counts as "no condition".
            return new CondUnknown { What = "условие вида " + token.Type };
        }

        private static CondNode ParseProperty(JProperty prop)
        {
            string key = prop.Name;
            JToken v = prop.Value;

            // Keys are matched lower-cased, so "AND" and "SceneContains" both work, while messages
            // keep the key as it was written.
            switch (key.ToLowerInvariant())
            {
                case "all": case "and":
                {
                    var all = new CondAll();
                    AddItems(all.Items, v);
                    return all;
                }
                case "any": case "or":
                {
                    var any = new CondAny();
                    AddItems(any.Items, v);
                    return any;
                }
                case "not":
                    return new CondNot { Inner = Parse(v) };
                case "crest":
                    return Leaf(CondKind.Crest, v, key);
                case "scene":
                    return Leaf(CondKind.Scene, v, key);
                case "scenecontains":
                    return Leaf(CondKind.SceneContains, v, key);
                case "packactive":
                    return Leaf(CondKind.PackActive, v, key);
                default:
                    return new CondUnknown { What = "условие «" + key + "»" };
            }
        }

        /// <summary>
        /// A single value is accepted as a one-item list, so {"any":"a"} gives a CondAny with one
        /// named item.
        /// </summary>
        private static void AddItems(List<CondNode> list, JToken token)
        {
            if (token is JArray)
            {
                foreach (JToken it in (JArray)token)
                {
                    list.Add(Parse(it));
                }
            }
            else
            {
                list.Add(Parse(token));
            }
        }

        /// <summary>
        /// Accepts a string or an array of strings: {"scene":["A","B"]} gives one leaf whose Values
        /// are A and B. One non-string element turns the whole leaf into a CondUnknown instead of
        /// being dropped.
        /// </summary>
        private static CondNode Leaf(CondKind kind, JToken token, string key)
        {
            var l = new CondLeaf { Kind = kind };
            if (token.Type == JTokenType.String)
            {
                l.Values.Add((string)token);
            }
            else if (token is JArray)
            {
                foreach (JToken it in (JArray)token)
                {
                    if (it.Type != JTokenType.String) return new CondUnknown
                    {
                        What = "условие «" + key + "» со сложным значением"
                    };
                    l.Values.Add((string)it);
                }
            }
            else
            {
                return new CondUnknown { What = "условие «" + key + "» со сложным значением" };
            }
            return l;
        }
    }
}
