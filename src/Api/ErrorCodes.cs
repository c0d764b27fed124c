/*
 * Groups the launcher's error code constants with helpers that turn a code and message into
 * display text. FormatError passes the code through NgonNgu.Translate, places it and the message
 * into a template from Localization.Strings, then appends the text from DescribeException.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using SolleRia;

namespace Api;

internal static class ErrorCodes
{
    internal static string FormatError(string code, string message, Exception? ex = null) => NgonNgu.Translate(Localization.Strings.HT(), NgonNgu.Translate(code), message) + DescribeException(ex);
    internal static string FormatErrors(System.Collections.Generic.IEnumerable<string> errors) => string.Concat((errors ?? Enumerable.Empty<string>()).Select(e => Environment.NewLine + e));
    internal static string DescribeException(Exception ex)
    {
        return ex?.Message ?? Localization.Strings.C();
    }

    /// <summary>
    /// Codes are grouped by prefix for network, API, update, system, game and web failures. They
    /// are plain string constants, so any code that compares against them depends on these exact
    /// values.
    /// </summary>
    internal const string NetError01 = "E-NET01", NetError02 = "E-NET02", NetError03 = "E-NET03", NetError04 = "E-NET04", NetError05 = "E-NET05";
    internal const string ApiError01 = "E-API01";
    internal const string UpdateError01 = "E-UPD01", UpdateError02 = "E-UPD02", UpdateError03 = "E-UPD03", UpdateError04 = "E-UPD04";
    internal const string SystemError01 = "E-SYS01", SystemError02 = "E-SYS02", SystemError03 = "E-SYS03", SystemError04 = "E-SYS04", SystemError99 = "E-SYS99";
    internal const string GameError01 = "E-GAME01", GameError02 = "E-GAME02";
    internal const string WebError01 = "E-WEB01", WebError02 = "E-WEB02";
}
