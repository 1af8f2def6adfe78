/*
 * Contract to store a Config and read it back; where it is stored is left to implementations.
 */
using MultiTables.Models;

namespace MultiTables.Services
{
    public interface IConfigService
    {
        /// <summary>
        /// 設定を保存する
        /// </summary>
        void SaveConfig(Config config);

        /// <summary>
        /// 設定を読み込む
        /// </summary>
        Config LoadConfig();
    }
}
