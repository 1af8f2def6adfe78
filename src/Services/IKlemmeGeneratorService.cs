using MultiTables.Enums;
using MultiTables.Models;

namespace MultiTables.Services {
    /// <summary>
    /// クレンメマーキング生成サービスのインターフェース
    /// </summary>
    public interface IKlemmeGeneratorService {
        /// <summary>
        /// クレンメマーキングを生成する
        /// </summary>
        /// <param name="options">生成オプション</param>
        /// <returns>生成されたStackElementsのリスト（通常は1つ、「同じ」方向の場合は複数）</returns>
        List<StackElements> Generate(KlemmeGenerateOptions options);

        /// <summary>
        /// 指定パラメータから必要な塗り領域（番号範囲・行数・列数）を計算する
        /// </summary>
        KlemmeMarkingRange GetMarkingRange(KlemmeGenerateOptions options);
    }
}
