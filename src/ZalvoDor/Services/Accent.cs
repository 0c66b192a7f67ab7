namespace ZalvoDor.Services;

/// The accent palette.
public enum Accent { Green, Red, Blue, Purple, Orange, Teal, Yellow, Magenta }
