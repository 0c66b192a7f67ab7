namespace ZalvoDor.Editor;

public enum ShapeKind { Arrow, Rectangle, Ellipse, Redact, Line }
