namespace torneTec.EIF.GUI.TreeViewControl.Properties
{
    using System.Resources;

    /// <summary>
    /// A strongly-typed resource class, for looking up the resources of the plug-in.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceManager;

        /// <summary>
        /// The cached ResourceManager instance used by this class.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("torneTec.EIF.GUI.TreeViewControl.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }

        /// <summary>
        /// The application icon.
        /// </summary>
        internal static System.Drawing.Icon ApplIco
        {
            get
            {
                return (System.Drawing.Icon)ResourceManager.GetObject("ApplIco");
            }
        }
    }
}
