namespace ELTATOR.Core.Models;

public enum ConnectionMode { Auto, Reality, Xhttp, Hysteria2, Submarine, Submarine2, SubmarineH3, Bunker }
