namespace ELTATOR.Core.Models;

/// <summary>The server configuration the client connects with.</summary>
public class ServerConfig
{
    public List<ServerEntry> AllServers { get; set; } = new();
    public List<ServerEntry> RealityServers { get; set; } = new();
    public List<SubmarineServer> SubmarineServers { get; set; } = new();
    public XhttpConfig Xhttp { get; set; } = new();
    public BunkerSfuConfig? BunkerSfu { get; set; }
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
}

public class SubmarineServer
{
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Uid { get; set; } = string.Empty;
    public bool H3 { get; set; }
}

public class XhttpConfig
{
    public string Domain { get; set; } = string.Empty;
    public int Port { get; set; } = 443;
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
