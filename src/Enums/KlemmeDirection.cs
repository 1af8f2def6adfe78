/*
 * Chooses how Klemme markings are arranged during generation; Horizontal is first, so it is the
 * enum's default value.
 */
namespace MultiTables.Enums {
    public enum KlemmeDirection {
        /// <summary>横：キャッチ側（番号起点）に右から左へ波状に生成</summary>
        Horizontal,
        /// <summary>縦：左右2列で配置。右列が番号起点</summary>
        Vertical,
        /// <summary>同じ：異なる範囲を1本のStackElementsに結合</summary>
        Same,
        /// <summary>単一行：移動(1) + テキスト全体(1)の合計2要素のみ</summary>
        SingleRow,
    }
}
