namespace DortaLia.My.Resources
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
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
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("DortaLia.Resources", typeof(Resources).Assembly);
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
        internal static System.Drawing.Bitmap blk192
        {
            get
            {
                object obj = ResourceManager.GetObject("blk192", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static byte[] CodeSigning_codeb
        {
            get
            {
                object obj = ResourceManager.GetObject("CodeSigning_codeb", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static System.Drawing.Bitmap t240
        {
            get
            {
                object obj = ResourceManager.GetObject("t240", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        internal static System.Drawing.Bitmap wht192
        {
            get
            {
                object obj = ResourceManager.GetObject("wht192", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
