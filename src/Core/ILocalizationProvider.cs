/*
 * Declares a lookup of localized text by key, with optional fallback text.
 */
namespace TeamPing.Core;

/// <summary>
/// アプリケーション層が実装するローカライズ提供インターフェース。
/// </summary>
public interface ILocalizationProvider
{
    string GetString(string key, string defaultText = null);
}
