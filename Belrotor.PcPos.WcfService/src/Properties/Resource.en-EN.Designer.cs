namespace Belrotor.PcPos.WcfService.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource_en_EN {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource_en_EN() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Belrotor.PcPos.WcfService.Properties.Resource.en-EN", typeof(Resource_en_EN).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string SwitchCode_0 {
            get {
                return ResourceManager.GetString("SwitchCode_0", resourceCulture);
            }
        }
        
        public static string SwitchCode_1 {
            get {
                return ResourceManager.GetString("SwitchCode_1", resourceCulture);
            }
        }
        
        public static string SwitchCode_10 {
            get {
                return ResourceManager.GetString("SwitchCode_10", resourceCulture);
            }
        }
        
        public static string SwitchCode_11 {
            get {
                return ResourceManager.GetString("SwitchCode_11", resourceCulture);
            }
        }
        
        public static string SwitchCode_12 {
            get {
                return ResourceManager.GetString("SwitchCode_12", resourceCulture);
            }
        }
        
        public static string SwitchCode_13 {
            get {
                return ResourceManager.GetString("SwitchCode_13", resourceCulture);
            }
        }
        
        public static string SwitchCode_14 {
            get {
                return ResourceManager.GetString("SwitchCode_14", resourceCulture);
            }
        }
        
        public static string SwitchCode_15 {
            get {
                return ResourceManager.GetString("SwitchCode_15", resourceCulture);
            }
        }
        
        public static string SwitchCode_16 {
            get {
                return ResourceManager.GetString("SwitchCode_16", resourceCulture);
            }
        }
        
        public static string SwitchCode_17 {
            get {
                return ResourceManager.GetString("SwitchCode_17", resourceCulture);
            }
        }
        
        public static string SwitchCode_18 {
            get {
                return ResourceManager.GetString("SwitchCode_18", resourceCulture);
            }
        }
        
        public static string SwitchCode_19 {
            get {
                return ResourceManager.GetString("SwitchCode_19", resourceCulture);
            }
        }
        
        public static string SwitchCode_2 {
            get {
                return ResourceManager.GetString("SwitchCode_2", resourceCulture);
            }
        }
        
        public static string SwitchCode_20 {
            get {
                return ResourceManager.GetString("SwitchCode_20", resourceCulture);
            }
        }
        
        public static string SwitchCode_21 {
            get {
                return ResourceManager.GetString("SwitchCode_21", resourceCulture);
            }
        }
        
        public static string SwitchCode_22 {
            get {
                return ResourceManager.GetString("SwitchCode_22", resourceCulture);
            }
        }
        
        public static string SwitchCode_23 {
            get {
                return ResourceManager.GetString("SwitchCode_23", resourceCulture);
            }
        }
        
        public static string SwitchCode_24 {
            get {
                return ResourceManager.GetString("SwitchCode_24", resourceCulture);
            }
        }
        
        public static string SwitchCode_25 {
            get {
                return ResourceManager.GetString("SwitchCode_25", resourceCulture);
            }
        }
        
        public static string SwitchCode_26 {
            get {
                return ResourceManager.GetString("SwitchCode_26", resourceCulture);
            }
        }
        
        public static string SwitchCode_27 {
            get {
                return ResourceManager.GetString("SwitchCode_27", resourceCulture);
            }
        }
        
        public static string SwitchCode_28 {
            get {
                return ResourceManager.GetString("SwitchCode_28", resourceCulture);
            }
        }
        
        public static string SwitchCode_29 {
            get {
                return ResourceManager.GetString("SwitchCode_29", resourceCulture);
            }
        }
        
        public static string SwitchCode_3 {
            get {
                return ResourceManager.GetString("SwitchCode_3", resourceCulture);
            }
        }
        
        public static string SwitchCode_30 {
            get {
                return ResourceManager.GetString("SwitchCode_30", resourceCulture);
            }
        }
        
        public static string SwitchCode_31 {
            get {
                return ResourceManager.GetString("SwitchCode_31", resourceCulture);
            }
        }
        
        public static string SwitchCode_32 {
            get {
                return ResourceManager.GetString("SwitchCode_32", resourceCulture);
            }
        }
        
        public static string SwitchCode_33 {
            get {
                return ResourceManager.GetString("SwitchCode_33", resourceCulture);
            }
        }
        
        public static string SwitchCode_34 {
            get {
                return ResourceManager.GetString("SwitchCode_34", resourceCulture);
            }
        }
        
        public static string SwitchCode_35 {
            get {
                return ResourceManager.GetString("SwitchCode_35", resourceCulture);
            }
        }
        
        public static string SwitchCode_36 {
            get {
                return ResourceManager.GetString("SwitchCode_36", resourceCulture);
            }
        }
        
        public static string SwitchCode_37 {
            get {
                return ResourceManager.GetString("SwitchCode_37", resourceCulture);
            }
        }
        
        public static string SwitchCode_38 {
            get {
                return ResourceManager.GetString("SwitchCode_38", resourceCulture);
            }
        }
        
        public static string SwitchCode_39 {
            get {
                return ResourceManager.GetString("SwitchCode_39", resourceCulture);
            }
        }
        
        public static string SwitchCode_4 {
            get {
                return ResourceManager.GetString("SwitchCode_4", resourceCulture);
            }
        }
        
        public static string SwitchCode_40 {
            get {
                return ResourceManager.GetString("SwitchCode_40", resourceCulture);
            }
        }
        
        public static string SwitchCode_41 {
            get {
                return ResourceManager.GetString("SwitchCode_41", resourceCulture);
            }
        }
        
        public static string SwitchCode_42 {
            get {
                return ResourceManager.GetString("SwitchCode_42", resourceCulture);
            }
        }
        
        public static string SwitchCode_43 {
            get {
                return ResourceManager.GetString("SwitchCode_43", resourceCulture);
            }
        }
        
        public static string SwitchCode_44 {
            get {
                return ResourceManager.GetString("SwitchCode_44", resourceCulture);
            }
        }
        
        public static string SwitchCode_45 {
            get {
                return ResourceManager.GetString("SwitchCode_45", resourceCulture);
            }
        }
        
        public static string SwitchCode_46 {
            get {
                return ResourceManager.GetString("SwitchCode_46", resourceCulture);
            }
        }
        
        public static string SwitchCode_47 {
            get {
                return ResourceManager.GetString("SwitchCode_47", resourceCulture);
            }
        }
        
        public static string SwitchCode_48 {
            get {
                return ResourceManager.GetString("SwitchCode_48", resourceCulture);
            }
        }
        
        public static string SwitchCode_49 {
            get {
                return ResourceManager.GetString("SwitchCode_49", resourceCulture);
            }
        }
        
        public static string SwitchCode_5 {
            get {
                return ResourceManager.GetString("SwitchCode_5", resourceCulture);
            }
        }
        
        public static string SwitchCode_50 {
            get {
                return ResourceManager.GetString("SwitchCode_50", resourceCulture);
            }
        }
        
        public static string SwitchCode_51 {
            get {
                return ResourceManager.GetString("SwitchCode_51", resourceCulture);
            }
        }
        
        public static string SwitchCode_52 {
            get {
                return ResourceManager.GetString("SwitchCode_52", resourceCulture);
            }
        }
        
        public static string SwitchCode_53 {
            get {
                return ResourceManager.GetString("SwitchCode_53", resourceCulture);
            }
        }
        
        public static string SwitchCode_54 {
            get {
                return ResourceManager.GetString("SwitchCode_54", resourceCulture);
            }
        }
        
        public static string SwitchCode_55 {
            get {
                return ResourceManager.GetString("SwitchCode_55", resourceCulture);
            }
        }
        
        public static string SwitchCode_56 {
            get {
                return ResourceManager.GetString("SwitchCode_56", resourceCulture);
            }
        }
        
        public static string SwitchCode_57 {
            get {
                return ResourceManager.GetString("SwitchCode_57", resourceCulture);
            }
        }
        
        public static string SwitchCode_58 {
            get {
                return ResourceManager.GetString("SwitchCode_58", resourceCulture);
            }
        }
        
        public static string SwitchCode_59 {
            get {
                return ResourceManager.GetString("SwitchCode_59", resourceCulture);
            }
        }
        
        public static string SwitchCode_6 {
            get {
                return ResourceManager.GetString("SwitchCode_6", resourceCulture);
            }
        }
        
        public static string SwitchCode_60 {
            get {
                return ResourceManager.GetString("SwitchCode_60", resourceCulture);
            }
        }
        
        public static string SwitchCode_61 {
            get {
                return ResourceManager.GetString("SwitchCode_61", resourceCulture);
            }
        }
        
        public static string SwitchCode_62 {
            get {
                return ResourceManager.GetString("SwitchCode_62", resourceCulture);
            }
        }
        
        public static string SwitchCode_63 {
            get {
                return ResourceManager.GetString("SwitchCode_63", resourceCulture);
            }
        }
        
        public static string SwitchCode_64 {
            get {
                return ResourceManager.GetString("SwitchCode_64", resourceCulture);
            }
        }
        
        public static string SwitchCode_65 {
            get {
                return ResourceManager.GetString("SwitchCode_65", resourceCulture);
            }
        }
        
        public static string SwitchCode_66 {
            get {
                return ResourceManager.GetString("SwitchCode_66", resourceCulture);
            }
        }
        
        public static string SwitchCode_67 {
            get {
                return ResourceManager.GetString("SwitchCode_67", resourceCulture);
            }
        }
        
        public static string SwitchCode_68 {
            get {
                return ResourceManager.GetString("SwitchCode_68", resourceCulture);
            }
        }
        
        public static string SwitchCode_69 {
            get {
                return ResourceManager.GetString("SwitchCode_69", resourceCulture);
            }
        }
        
        public static string SwitchCode_7 {
            get {
                return ResourceManager.GetString("SwitchCode_7", resourceCulture);
            }
        }
        
        public static string SwitchCode_70 {
            get {
                return ResourceManager.GetString("SwitchCode_70", resourceCulture);
            }
        }
        
        public static string SwitchCode_71 {
            get {
                return ResourceManager.GetString("SwitchCode_71", resourceCulture);
            }
        }
        
        public static string SwitchCode_72 {
            get {
                return ResourceManager.GetString("SwitchCode_72", resourceCulture);
            }
        }
        
        public static string SwitchCode_73 {
            get {
                return ResourceManager.GetString("SwitchCode_73", resourceCulture);
            }
        }
        
        public static string SwitchCode_74 {
            get {
                return ResourceManager.GetString("SwitchCode_74", resourceCulture);
            }
        }
        
        public static string SwitchCode_75 {
            get {
                return ResourceManager.GetString("SwitchCode_75", resourceCulture);
            }
        }
        
        public static string SwitchCode_76 {
            get {
                return ResourceManager.GetString("SwitchCode_76", resourceCulture);
            }
        }
        
        public static string SwitchCode_77 {
            get {
                return ResourceManager.GetString("SwitchCode_77", resourceCulture);
            }
        }
        
        public static string SwitchCode_78 {
            get {
                return ResourceManager.GetString("SwitchCode_78", resourceCulture);
            }
        }
        
        public static string SwitchCode_79 {
            get {
                return ResourceManager.GetString("SwitchCode_79", resourceCulture);
            }
        }
        
        public static string SwitchCode_8 {
            get {
                return ResourceManager.GetString("SwitchCode_8", resourceCulture);
            }
        }
        
        public static string SwitchCode_80 {
            get {
                return ResourceManager.GetString("SwitchCode_80", resourceCulture);
            }
        }
        
        public static string SwitchCode_81 {
            get {
                return ResourceManager.GetString("SwitchCode_81", resourceCulture);
            }
        }
        
        public static string SwitchCode_82 {
            get {
                return ResourceManager.GetString("SwitchCode_82", resourceCulture);
            }
        }
        
        public static string SwitchCode_83 {
            get {
                return ResourceManager.GetString("SwitchCode_83", resourceCulture);
            }
        }
        
        public static string SwitchCode_84 {
            get {
                return ResourceManager.GetString("SwitchCode_84", resourceCulture);
            }
        }
        
        public static string SwitchCode_85 {
            get {
                return ResourceManager.GetString("SwitchCode_85", resourceCulture);
            }
        }
        
        public static string SwitchCode_86 {
            get {
                return ResourceManager.GetString("SwitchCode_86", resourceCulture);
            }
        }
        
        public static string SwitchCode_87 {
            get {
                return ResourceManager.GetString("SwitchCode_87", resourceCulture);
            }
        }
        
        public static string SwitchCode_88 {
            get {
                return ResourceManager.GetString("SwitchCode_88", resourceCulture);
            }
        }
        
        public static string SwitchCode_89 {
            get {
                return ResourceManager.GetString("SwitchCode_89", resourceCulture);
            }
        }
        
        public static string SwitchCode_9 {
            get {
                return ResourceManager.GetString("SwitchCode_9", resourceCulture);
            }
        }
        
        public static string SwitchCode_90 {
            get {
                return ResourceManager.GetString("SwitchCode_90", resourceCulture);
            }
        }
        
        public static string SwitchCode_91 {
            get {
                return ResourceManager.GetString("SwitchCode_91", resourceCulture);
            }
        }
        
        public static string SwitchCode_92 {
            get {
                return ResourceManager.GetString("SwitchCode_92", resourceCulture);
            }
        }
        
        public static string SwitchCode_93 {
            get {
                return ResourceManager.GetString("SwitchCode_93", resourceCulture);
            }
        }
        
        public static string SwitchCode_94 {
            get {
                return ResourceManager.GetString("SwitchCode_94", resourceCulture);
            }
        }
        
        public static string SwitchCode_95 {
            get {
                return ResourceManager.GetString("SwitchCode_95", resourceCulture);
            }
        }
        
        public static string SwitchCode_96 {
            get {
                return ResourceManager.GetString("SwitchCode_96", resourceCulture);
            }
        }
        
        public static string SwitchCode_97 {
            get {
                return ResourceManager.GetString("SwitchCode_97", resourceCulture);
            }
        }
        
        public static string SwitchCode_98 {
            get {
                return ResourceManager.GetString("SwitchCode_98", resourceCulture);
            }
        }
        
        public static string SwitchCode_99 {
            get {
                return ResourceManager.GetString("SwitchCode_99", resourceCulture);
            }
        }
    }
}
