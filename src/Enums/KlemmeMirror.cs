namespace MultiTables.Enums {
    /// <summary>クレンメマーキング生成時のミラーモード</summary>
    public enum KlemmeMirror {
        /// <summary>ミラーなし</summary>
        None,
        /// <summary>横反転のみ（Hole / moveX の符号を反転）</summary>
        Horizontal,
        /// <summary>縦反転のみ（グリッドの行を逆順に配置）</summary>
        Vertical,
        /// <summary>横縦両方反転</summary>
        Both
    }
}
