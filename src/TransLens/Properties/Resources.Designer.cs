namespace TransLens.Properties
{
    using System;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("ResXResourceManager", "1.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new CustomResourceManager("TransLens.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        

        public static string GameAreas_Desc
        {
            get
            {
                return ResourceManager.GetString("GameAreas_Desc", resourceCulture) ?? string.Empty;
            }
        }

        public static string GameScanMode_Desc
        {
            get
            {
                return ResourceManager.GetString("GameScanMode_Desc", resourceCulture) ?? string.Empty;
            }
        }

        public static string SceneMode_Desc
        {
            get
            {
                return ResourceManager.GetString("SceneMode_Desc", resourceCulture) ?? string.Empty;
            }
        }

        public static string SubtitleAutoTrack_Desc
        {
            get
            {
                return ResourceManager.GetString("SubtitleAutoTrack_Desc", resourceCulture) ?? string.Empty;
            }
        }

        public static string VideoAreas_Desc
        {
            get
            {
                return ResourceManager.GetString("VideoAreas_Desc", resourceCulture) ?? string.Empty;
            }
        }
    }
}
