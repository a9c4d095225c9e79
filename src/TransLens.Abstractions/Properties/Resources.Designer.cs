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
        
        public static string BasicOcrParam
        {
            get
            {
                return ResourceManager.GetString("BasicOcrParam", resourceCulture) ?? string.Empty;
            }
        }

        public static string Buffer
        {
            get
            {
                return ResourceManager.GetString("Buffer", resourceCulture) ?? string.Empty;
            }
        }

        public static string BufferSize
        {
            get
            {
                return ResourceManager.GetString("BufferSize", resourceCulture) ?? string.Empty;
            }
        }

        public static string CacheModule
        {
            get
            {
                return ResourceManager.GetString("CacheModule", resourceCulture) ?? string.Empty;
            }
        }

        public static string Capture
        {
            get
            {
                return ResourceManager.GetString("Capture", resourceCulture) ?? string.Empty;
            }
        }

        public static string FontSizeThrethold
        {
            get
            {
                return ResourceManager.GetString("FontSizeThrethold", resourceCulture) ?? string.Empty;
            }
        }

        public static string Hold
        {
            get
            {
                return ResourceManager.GetString("Hold", resourceCulture) ?? string.Empty;
            }
        }

        public static string IsAvoidMergeList
        {
            get
            {
                return ResourceManager.GetString("IsAvoidMergeList", resourceCulture) ?? string.Empty;
            }
        }

        public static string IsEnableRecover
        {
            get
            {
                return ResourceManager.GetString("IsEnableRecover", resourceCulture) ?? string.Empty;
            }
        }

        public static string IsSuppressVibe
        {
            get
            {
                return ResourceManager.GetString("IsSuppressVibe", resourceCulture) ?? string.Empty;
            }
        }

        public static string LeadingThrethold
        {
            get
            {
                return ResourceManager.GetString("LeadingThrethold", resourceCulture) ?? string.Empty;
            }
        }

        public static string MergeThrethold
        {
            get
            {
                return ResourceManager.GetString("MergeThrethold", resourceCulture) ?? string.Empty;
            }
        }

        public static string Misc
        {
            get
            {
                return ResourceManager.GetString("Misc", resourceCulture) ?? string.Empty;
            }
        }

        public static string Overlay
        {
            get
            {
                return ResourceManager.GetString("Overlay", resourceCulture) ?? string.Empty;
            }
        }

        public static string Recognize
        {
            get
            {
                return ResourceManager.GetString("Recognize", resourceCulture) ?? string.Empty;
            }
        }

        public static string SameSourceTargetLanguage
        {
            get
            {
                return ResourceManager.GetString("SameSourceTargetLanguage", resourceCulture) ?? string.Empty;
            }
        }

        public static string Scale
        {
            get
            {
                return ResourceManager.GetString("Scale", resourceCulture) ?? string.Empty;
            }
        }

        public static string SpacingThreshold
        {
            get
            {
                return ResourceManager.GetString("SpacingThreshold", resourceCulture) ?? string.Empty;
            }
        }

        public static string Toggle
        {
            get
            {
                return ResourceManager.GetString("Toggle", resourceCulture) ?? string.Empty;
            }
        }

        public static string TranslateLanguage
        {
            get
            {
                return ResourceManager.GetString("TranslateLanguage", resourceCulture) ?? string.Empty;
            }
        }

        public static string TranslateModule
        {
            get
            {
                return ResourceManager.GetString("TranslateModule", resourceCulture) ?? string.Empty;
            }
        }

        public static string XPosThrethold
        {
            get
            {
                return ResourceManager.GetString("XPosThrethold", resourceCulture) ?? string.Empty;
            }
        }

        public static string YPosThrethold
        {
            get
            {
                return ResourceManager.GetString("YPosThrethold", resourceCulture) ?? string.Empty;
            }
        }
    }
}
