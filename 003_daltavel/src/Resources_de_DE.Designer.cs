namespace daltavel {
    /// <summary>
    ///   The GUI's texts in one language (Resources_de_DE.resx), looked up by key through i18n.
    /// </summary>
    internal class Resources_de_DE {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("daltavel.Resources_de_DE", typeof(Resources_de_DE).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
