namespace ELTATOR.Core.Models;

public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting, Error }
