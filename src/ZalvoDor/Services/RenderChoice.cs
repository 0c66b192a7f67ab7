namespace ZalvoDor.Services;

/// GPU rendering mode.
public enum RenderChoice { Auto, Hardware, Software }
