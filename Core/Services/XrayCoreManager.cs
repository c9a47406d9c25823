namespace ELTATOR.Core.Services;

/// <summary>Runs xray (Reality and XHTTP) with a config from <see cref="XrayConfigGenerator"/>.</summary>
public class XrayCoreManager : EngineProcess
{
    public XrayCoreManager(SettingsService settingsService) : base("xray", settingsService) { }

    public void Start(string config) => Run("run -c {config}", config);
}
