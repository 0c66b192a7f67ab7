namespace ZalvoDor.Controls;

public enum FileDialogMode { Open, Save, Folder }
