namespace translatorlibrary.My.Resources
{
    using System;
    using System.Diagnostics;
    using System.Reflection;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::Microsoft.VisualBasic.HideModuleNameAttribute()]
    internal sealed class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (System.Object.ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("translatorlibrary.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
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
        internal static string de
        {
            get
            {
                return ResourceManager.GetString("de", resourceCulture);
            }
        }

        internal static string es
        {
            get
            {
                return ResourceManager.GetString("es", resourceCulture);
            }
        }

        internal static string fr
        {
            get
            {
                return ResourceManager.GetString("fr", resourceCulture);
            }
        }

        internal static string it
        {
            get
            {
                return ResourceManager.GetString("it", resourceCulture);
            }
        }

        internal static string mt
        {
            get
            {
                return ResourceManager.GetString("mt", resourceCulture);
            }
        }

        internal static string nl
        {
            get
            {
                return ResourceManager.GetString("nl", resourceCulture);
            }
        }

        internal static string pt
        {
            get
            {
                return ResourceManager.GetString("pt", resourceCulture);
            }
        }
    }
}
