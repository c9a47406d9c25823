namespace ELTATOR.Core.Models;

/// <summary>The server configuration the client connects with.</summary>
public class ServerConfig
{
    public List<ServerEntry> AllServers { get; set; } = new();
    public List<ServerEntry> RealityServers { get; set; } = new();
    public List<SubmarineServer> SubmarineServers { get; set; } = new();
    public XhttpConfig Xhttp { get; set; } = new();
    public BunkerSfuConfig? BunkerSfu { get; set; }
    /// <summary>The Bunker relay, dialed as an XHTTP server.</summary>
    public ServerEntry? Bunker { get; set; }
    public MtProtoConfig? MtProto { get; set; }
}

public class ServerEntry
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Uid { get; set; }
    /// <summary>reality, xhttp or hysteria2; none means reality.</summary>
    public string? Transport { get; set; }
    /// <summary>vpn or x5; none means vpn.</summary>
    public string? ServerType { get; set; }
    /// <summary>TLS / Reality server name; none means Host.</summary>
    public string? Sni { get; set; }
    public string? PublicKey { get; set; }
    public string? ShortId { get; set; }
    /// <summary>XHTTP path.</summary>
    public string? Path { get; set; }
    /// <summary>Hysteria2 auth password.</summary>
    public string? Password { get; set; }
    /// <summary>Hysteria2 salamander obfuscation password; none means no obfuscation.</summary>
    public string? Obfs { get; set; }
}

public class SubmarineServer
{
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Uid { get; set; } = string.Empty;
    public bool H3 { get; set; }
    public string Key { get; set; } = string.Empty;
}

public class XhttpConfig
{
    public string Domain { get; set; } = string.Empty;
    public int Port { get; set; } = 443;
    public string Path { get; set; } = "/";
}

public class BunkerSfuConfig
{
    public bool Enabled { get; set; }
}

public class MtProtoConfig
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Secret { get; set; } = string.Empty;
}
