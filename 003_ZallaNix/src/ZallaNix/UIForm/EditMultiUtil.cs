namespace ZallaNix.UIForm
{
    /// <summary>
    /// Editing several elements at once.
    /// </summary>
    public static class EditMultiUtil
    {
        /// <summary>What a field shows when the selected elements don't share its value.</summary>
        public const string Varies = "<Varies>";
    }
}
