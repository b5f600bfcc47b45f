namespace ISRM.Resource {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Tracks {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Tracks() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ISRM.Resource.Tracks", typeof(Tracks).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AS1 {
            get {
                return ResourceManager.GetString("AS1", resourceCulture);
            }
        }
        
        internal static string AS2 {
            get {
                return ResourceManager.GetString("AS2", resourceCulture);
            }
        }
        
        internal static string AS3 {
            get {
                return ResourceManager.GetString("AS3", resourceCulture);
            }
        }
        
        internal static string AS4 {
            get {
                return ResourceManager.GetString("AS4", resourceCulture);
            }
        }
        
        internal static string AS5 {
            get {
                return ResourceManager.GetString("AS5", resourceCulture);
            }
        }
        
        internal static string AS6 {
            get {
                return ResourceManager.GetString("AS6", resourceCulture);
            }
        }
        
        internal static string AS7 {
            get {
                return ResourceManager.GetString("AS7", resourceCulture);
            }
        }

        internal static string AU1 {
            get {
                return ResourceManager.GetString("AU1", resourceCulture);
            }
        }
        
        internal static string AU2 {
            get {
                return ResourceManager.GetString("AU2", resourceCulture);
            }
        }
        
        internal static string AU3 {
            get {
                return ResourceManager.GetString("AU3", resourceCulture);
            }
        }
        
        internal static string AU4 {
            get {
                return ResourceManager.GetString("AU4", resourceCulture);
            }
        }
        
        internal static string BL1 {
            get {
                return ResourceManager.GetString("BL1", resourceCulture);
            }
        }
        
        internal static string BL2 {
            get {
                return ResourceManager.GetString("BL2", resourceCulture);
            }
        }
        
        internal static string BL3 {
            get {
                return ResourceManager.GetString("BL3", resourceCulture);
            }
        }


        internal static string FE6 {
            get {
                return ResourceManager.GetString("FE6", resourceCulture);
            }
        }
        
        internal static string FE1 {
            get {
                return ResourceManager.GetString("FE1", resourceCulture);
            }
        }
        
        internal static string FE2 {
            get {
                return ResourceManager.GetString("FE2", resourceCulture);
            }
        }
        
        internal static string FE3 {
            get {
                return ResourceManager.GetString("FE3", resourceCulture);
            }
        }
        
        internal static string FE4 {
            get {
                return ResourceManager.GetString("FE4", resourceCulture);
            }
        }
        
        internal static string FE5 {
            get {
                return ResourceManager.GetString("FE5", resourceCulture);
            }
        }
        
        internal static string KY1 {
            get {
                return ResourceManager.GetString("KY1", resourceCulture);
            }
        }
        
        internal static string KY2 {
            get {
                return ResourceManager.GetString("KY2", resourceCulture);
            }
        }
        
        internal static string KY3 {
            get {
                return ResourceManager.GetString("KY3", resourceCulture);
            }
        }
        
        internal static string SO1 {
            get {
                return ResourceManager.GetString("SO1", resourceCulture);
            }
        }
        
        internal static string SO2 {
            get {
                return ResourceManager.GetString("SO2", resourceCulture);
            }
        }
        
        internal static string SO3 {
            get {
                return ResourceManager.GetString("SO3", resourceCulture);
            }
        }
        
        internal static string SO4 {
            get {
                return ResourceManager.GetString("SO4", resourceCulture);
            }
        }
        
        internal static string SO5 {
            get {
                return ResourceManager.GetString("SO5", resourceCulture);
            }
        }
        
        internal static string WE1 {
            get {
                return ResourceManager.GetString("WE1", resourceCulture);
            }
        }
    }
}
