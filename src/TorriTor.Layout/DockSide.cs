namespace TorriTor.Layout;

public enum DockSide { Left, Top, Right, Bottom }
