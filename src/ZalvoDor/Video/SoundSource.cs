namespace ZalvoDor.Video;

/// <summary>Which sound a recording takes; stored by name in the VideoSound setting.</summary>
internal enum SoundSource
{
    None = 0,
    System = 1,
    Microphone = 2,
    Both = System | Microphone,
}
