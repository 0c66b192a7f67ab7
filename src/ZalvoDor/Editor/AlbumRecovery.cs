namespace ZalvoDor.Editor;

public enum AlbumRecovery { None, Flattened, Original }
