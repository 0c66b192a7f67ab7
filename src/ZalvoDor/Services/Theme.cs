namespace ZalvoDor.Services;

/// The 13 colour themes; Dark, Light, Black and SE98 also take an accent.
internal enum Theme
{
    Dark, Light, Black, SE98, Blood, Greed, Cyanotic, Ectoplasm, Decay, Malaise, Sepulchre, Delirium, Mourning
}
