/*
 * Typed access to the plug-in's own strings (Resources.resx, with the en and zh-Hans satellites),
 * read through a CustomResourceManager so that every UI language but Japanese falls back to English.
 */
namespace TransLens.Plugin.LLMPlugin.Properties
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
                    global::System.Resources.ResourceManager temp = new global::TransLens.CustomResourceManager("TransLens.Plugin.LLMPlugin.Properties.Resources", typeof(Resources).Assembly);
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
        
        public static string CorrectMode_Image
        {
            get
            {
                return ResourceManager.GetString("CorrectMode_Image", resourceCulture) ?? string.Empty;
            }
        }

        public static string CorrectMode_None
        {
            get
            {
                return ResourceManager.GetString("CorrectMode_None", resourceCulture) ?? string.Empty;
            }
        }

        public static string CorrectMode_Text
        {
            get
            {
                return ResourceManager.GetString("CorrectMode_Text", resourceCulture) ?? string.Empty;
            }
        }

        public static string Endpoint_Desc
        {
            get
            {
                return ResourceManager.GetString("Endpoint_Desc", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_AlibabaBailian
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_AlibabaBailian", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_Custom
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_Custom", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_DeepSeek
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_DeepSeek", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_Doubao
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_Doubao", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_Gemini
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_Gemini", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_Grok
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_Grok", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_Moonshot
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_Moonshot", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_OpenAI
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_OpenAI", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_ThirdParty
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_ThirdParty", resourceCulture) ?? string.Empty;
            }
        }

        public static string LLMProvider_Zhipu
        {
            get
            {
                return ResourceManager.GetString("LLMProvider_Zhipu", resourceCulture) ?? string.Empty;
            }
        }

        public static string NeedApiKey
        {
            get
            {
                return ResourceManager.GetString("NeedApiKey", resourceCulture) ?? string.Empty;
            }
        }

        public static string NeedSettings
        {
            get
            {
                return ResourceManager.GetString("NeedSettings", resourceCulture) ?? string.Empty;
            }
        }

        public static string TestConnection_Failed
        {
            get
            {
                return ResourceManager.GetString("TestConnection_Failed", resourceCulture) ?? string.Empty;
            }
        }

        public static string TestConnection_Success
        {
            get
            {
                return ResourceManager.GetString("TestConnection_Success", resourceCulture) ?? string.Empty;
            }
        }

        public static string TestConnection_Testing
        {
            get
            {
                return ResourceManager.GetString("TestConnection_Testing", resourceCulture) ?? string.Empty;
            }
        }

        public static string ThirdPartyProfile_Default
        {
            get
            {
                return ResourceManager.GetString("ThirdPartyProfile_Default", resourceCulture) ?? string.Empty;
            }
        }

        public static string ThirdPartyProfile_NewName
        {
            get
            {
                return ResourceManager.GetString("ThirdPartyProfile_NewName", resourceCulture) ?? string.Empty;
            }
        }
    }
}
