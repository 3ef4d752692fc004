namespace eValidatorWorkstation.Properties
{
    /// <summary>
    /// The workstation's images (Resources.resx), as the resource designer generates it.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("eValidatorWorkstation.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static global::System.Drawing.Bitmap check24
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("check24", Culture); }
        }

        internal static global::System.Drawing.Bitmap splash
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("splash", Culture); }
        }
    }
}
