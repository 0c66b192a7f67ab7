namespace ZalvoDor.Capture;

internal enum ShortcutAction { LastMode, Window, Monitor, AllMonitors, Video, RepeatRegion, Interval }
