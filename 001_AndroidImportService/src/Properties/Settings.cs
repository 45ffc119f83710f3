namespace AndroidImportService.Properties {
    
    /// <summary>
    ///   Settings of the service library. The address of the JalridorService web service (web reference
    ///   Jalridor.pt.JalridorService) is the JalridorService.asmx page under the JalridorURL setting that
    ///   MainMod holds, as for the other web-service clients. With no JalridorURL set the address is empty
    ///   and the web-service call fails (its callers catch it).
    /// </summary>
    internal sealed partial class Settings {
        
        private static Settings defaultInstance = new Settings();
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        public string AndroidImport_Jalridor_pt_JalridorService_JalridorService {
            get {
                // The setting ends in "/" when it is set (ServiceConfig.ReadConfig).
                string jalridorURL = global::AndroidImportService.MainMod.JalridorURL;
                return jalridorURL.Trim().Length == 0 ? "" : jalridorURL + "JalridorService.asmx";
            }
        }
    }
}
