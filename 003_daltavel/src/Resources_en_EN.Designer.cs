namespace daltavel {
    /// <summary>
    ///   The GUI's texts in one language (Resources_en_EN.resx), looked up by key through i18n.
    /// </summary>
    internal class Resources_en_EN {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("daltavel.Resources_en_EN", typeof(Resources_en_EN).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
