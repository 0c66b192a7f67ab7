namespace ZalvoDor.Capture;

internal enum CaptureMode { Region, Window, Monitor, AllMonitors, Qr }
