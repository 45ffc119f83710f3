namespace AndroidImportService.Properties {
    
    /// <summary>
    ///   Settings of the service library. The address of the JalridorService web service (web reference
    ///   Jalridor.pt.JalridorService) comes from the service's own settings file (ServiceConfig,
    ///   AndroidImportConfig.xml): the JalridorService.asmx page under the configured JalridorURL.
    ///   With no JalridorURL set the address is empty and the web-service call fails (its callers catch it).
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
                string settingsDir, hostName, filePath, jalridorURL, updWEGVersion, updPOCVersion, updVRBVersion;
                int portNumber;
                System.Collections.Generic.Dictionary<string, global::AndroidImportService.WelraNorServer> configServers;
                System.Collections.Generic.Dictionary<string, global::AndroidImportService.UpdateSQLServer> updateServers;
                
                if (!global::AndroidImportService.ServiceConfig.ReadConfig(out settingsDir, out hostName, out portNumber, out filePath, out jalridorURL, out configServers, out updateServers, out updWEGVersion, out updPOCVersion, out updVRBVersion)) {
                    return "";
                }
                if (jalridorURL.Trim().Length == 0) {
                    return "";
                }
                // ReadConfig ends a non-empty JalridorURL with "/".
                return jalridorURL + "JalridorService.asmx";
            }
        }
    }
}
