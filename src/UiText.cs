/*
 * Supplies display text. Item names come from the item's own name, or from the localized proto
 * name when that is empty. Fixed Japanese UI labels become English unless the game runs in
 * Japanese, and labels with no mapping pass through unchanged.
 */
namespace lordaTix {
  internal static class UiText {
    internal static string ItemName(ItemProto item) {
      return item == null ? null : !string.IsNullOrEmpty(item.name) ? item.name : Localization.Translate(item.Name);
    }
    internal static string T(string ja, string en) {
      // The Japanese text is used only when the game language is Japanese.
      return !Localization.isJAJA ? en : ja;
    }
    internal static string Label(string text) {
      switch (text) {
        case "次元ストレージ": return T(text,"Dimensional Storage");
        case "閉じる": return T(text,"Close");
        case "アイテム": return T(text,"Items");
        case "施設": return T(text,"Buildings");
        case "通常": return T(text,"Normal");
        case "供給": return T(text,"Supply");
        case "回収": return T(text,"Collect");
        case "出庫": return T(text,"Output");
        case "入庫": return T(text,"Input");
        case "右ドラッグ：取り出し ／ 持ったアイテムをドロップ：入庫": return T(text,"Right-drag: withdraw / Drop held items: deposit");
        default: return text;
      }
    }
  }
}
