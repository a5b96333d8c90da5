/// Под каким флагом идёт корабль: свой, торговый или ничей.
public static class Flags
{
    public const int Own   = 0;
    public const int Trade = 1;
    public const int None  = 2;
    public const int Kinds = 3;

    public const int TradeFlag = 7;

    public const int PirateRep = -100;

    /// Номер нации пиратов.
    public const int Pirates = 5;

    /// <summary>
    /// The order of Names and Hints must match Own, Trade and None.
    /// </summary>
    public static readonly string[] Names =
        { "Свой", "Торговый", "Нейтральный" };

    // подсказки: что значит каждый флаг
    public static readonly string[] Hints =
        { "кому служите, того и цвета",
          "купеческий вымпел — патрули не задирают торговцев",
          "ничьи цвета: вас не относят ни к кому" };
}
