namespace ZalvoDor.Editor;

public enum ToolKind { Select, Pen, Highlighter, Arrow, Line, Rectangle, Ellipse, Text, Step, Callout, Redact, Crop }
