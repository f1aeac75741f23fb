namespace Common.Common.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Common.Common.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>The spinner image of UIHelper.ShowLoading (a blank placeholder).</summary>
        internal static global::System.Drawing.Bitmap loading => (global::System.Drawing.Bitmap)ResourceManager.GetObject("loading");
    }
}
