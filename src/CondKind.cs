namespace Exuvia
{
    /// <summary>What a condition leaf compares: the hero's crest, the scene name, part of it, or another pack being on.</summary>
    internal enum CondKind { Crest, Scene, SceneContains, PackActive }
}
