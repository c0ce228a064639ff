namespace myCollections.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() { }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    var temp = new global::System.Resources.ResourceManager("myCollections.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        ///   Looks up a localized string similar to If you use windows XP, please be sure your installed :
        ///***** Microsoft .Net Framework 4
        ///***** Microsoft Visual C++ 2005 Service Pack 1 Redistributable Package MFC Security Update
        ///***** Microsoft Visual C++ 2008 SP1 Redistributable Package(x86)
        ///***** Microsoft Visual C++ 2010 SP1 Redistributable Package(x86)
        ///***** Microsoft Visual C++ 2012 Update 4 Redistributable Package (x86)
        ///***** Microsoft Visual C++ 2013 Redistributable Package(x86)
        ///***** Microsoft Visual C++ 2015 - 2019 Redistributable Package(x86)
        ///***** KB2468871 update.
        /// </summary>
        internal static string Main_FirstLaunch_If_you_use_windows_XP__please_be_sure_your_installed___KB2468871 {
            get {
                return ResourceManager.GetString("Main_FirstLaunch_If_you_use_windows_XP__please_be_sure_your_installed___KB2468871", resourceCulture);
            }
        }
    }
}
