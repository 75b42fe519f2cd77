/*
 * Enumerates the actions that the licensing gate can ask the application to take.
 */
using System.Text.Json.Serialization;

namespace TeamPing.Core.Licensing;

/// <summary>ゲートが App 側に要求するアクション。</summary>
public enum GateAction
{
    None,
    AutoUpdate,
    Redownload,
    Exit
}
