namespace ZalvoDor.Services;

/// 20 user-selectable locales.
internal enum Locale
{
    EnUS, Bn, CsCZ, De, Es, Fr, HuHU, ItIT, JaJP, KkKZ, PlPL, RuRU,
    NbNO, PtBR, TrTR, UkUA, ViVN, ZhCN, ZhTW, SlSI
}
