/*
 * Holds condition trees that decide whether a pack layer is active, evaluated against a CondCtx
 * with the current crest, scene, enabled packs and named conditions. And, Or and Not nodes combine
 * leaf tests, and named nodes look up another condition by name. The depth argument grows only
 * through named lookups, which limits reference cycles. Unresolved names and unknown conditions
 * add a description to ctx.Unknown once and evaluate false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Exuvia
{
    /// <summary>
    /// StitchStore reuses one context across packs and sets Named before each pack's evaluation.
    /// </summary>
    internal sealed class CondCtx
    {
        /// <summary>Есть ли в пакете включённый пак с таким именем.</summary>
        internal Func<string, bool> PackActive;
        /// <summary>Именованные условия текущего пака — для ссылок по имени.</summary>
        internal Dictionary<string, CondNode> Named;
        /// <summary>
        /// Crest and Scene are compared without regard to letter case.
        /// </summary>
        internal string Crest = "";
        internal string Scene = "";
        /// <summary>
        /// Shared across all evaluations on this context; each entry is added once.
        /// </summary>
        internal List<string> Unknown = new List<string>();
    }

    internal abstract class CondNode
    {
        internal abstract bool Eval(CondCtx ctx, int depth);
    }

    internal sealed class CondConst : CondNode
    {
        private readonly bool value;
        internal CondConst(bool v){ value=v; }
        internal override bool Eval(CondCtx ctx, int depth) { return value; }
    }

    /// <summary>
    /// True for an empty list; stops at the first false item.
    /// </summary>
    internal sealed class CondAll : CondNode
    {
        internal readonly List<CondNode> Items = new List<CondNode>();
        internal override bool Eval(CondCtx ctx, int depth)
        {
            foreach (CondNode n in Items) if (!n.Eval(ctx, depth)) return false;
            return true;
        }
    }

    /// <summary>
    /// False for an empty list; stops at the first true item.
    /// </summary>
    internal sealed class CondAny : CondNode
    {
        internal readonly List<CondNode> Items = new List<CondNode>();
        internal override bool Eval(CondCtx ctx, int depth)
        {
            foreach (CondNode n in Items) if (n.Eval(ctx, depth)) return true;
            return false;
        }
    }

    internal sealed class CondNot : CondNode
    {
        internal CondNode Inner;
        internal override bool Eval(CondCtx ctx, int depth) { return !Inner.Eval(ctx, depth); }
    }

    internal sealed class CondLeaf : CondNode
    {
        internal CondKind Kind;
        internal readonly List<string> Values = new List<string>();
        /// <summary>
        /// True if any value matches the Kind's test; empty Values or an unhandled Kind give false.
        /// </summary>
        internal override bool Eval(CondCtx ctx, int depth)
        {
            foreach (string v in Values)
            {
                switch (Kind)
                {
                    case CondKind.Crest:
                        if (string.Equals(ctx.Crest, v, StringComparison.OrdinalIgnoreCase)) return true;
                        break;
                    case CondKind.Scene:
                        if (string.Equals(ctx.Scene, v, StringComparison.OrdinalIgnoreCase)) return true;
                        break;
                    case CondKind.SceneContains:
                        if (ctx.Scene!=null && ctx.Scene.IndexOf(v, StringComparison.OrdinalIgnoreCase)>=0) return true;
                        break;
                    case CondKind.PackActive:
                        if (ctx.PackActive!=null && ctx.PackActive(v)) return true;
                        break;
                }
            }
            return false;
        }
    }

    internal sealed class CondNamed : CondNode
    {
        internal string Name;
        internal override bool Eval(CondCtx ctx, int depth)
        {
            // Past depth 16 the lookup stops with false, so a cycle such as A naming B naming A
            // ends instead of recursing forever.
            if (depth>16 || ctx.Named==null) return false;
            CondNode node;
            if (!ctx.Named.TryGetValue(Name, out node))
            {
                if (!ctx.Unknown.Contains("условие «"+Name+"»")) ctx.Unknown.Add("условие «"+Name+"»");
                return false;
            }
            return node.Eval(ctx, depth+1);
        }
    }

    internal sealed class CondUnknown : CondNode
    {
        internal string What;
        internal override bool Eval(CondCtx ctx, int depth)
        {
            // Records its text once and always evaluates false, so an unrecognised condition keeps
            // its layer off.
            if (!ctx.Unknown.Contains(What)) ctx.Unknown.Add(What);
            return false;
        }
    }
}
