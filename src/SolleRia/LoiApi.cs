/*
 * Defines the exception for failed API calls. It carries a code, an HTTP status and, when one was
 * given, the parsed JSON error body. Its helpers read single fields from that body.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace SolleRia;

public sealed class LoiApi : Exception
{
    public readonly string Code;
    public readonly int HttpStatus;
    internal readonly JsonElement errorBody;

    public LoiApi(string ma, int http, string thongBao) : base(thongBao) { Code = ma; HttpStatus = http; }
    internal LoiApi(string ma, int http, string thongBao, JsonElement goc) : base(thongBao) { Code = ma; HttpStatus = http; errorBody = goc; }

    internal string GetBodyString(string khoa) => QuaTang.GetStringProperty(errorBody, khoa);

    /// <summary>
    /// Returns a number field as its raw JSON text and a non-blank string field trimmed. Anything
    /// else gives null. This includes a body that is not an object, which is always the case after
    /// the three-argument constructor leaves errorBody as default.
    /// </summary>
    internal string GetErrorField(string khoa)
    {
        if (errorBody.ValueKind != JsonValueKind.Object || !errorBody.TryGetProperty(khoa, out var e))
            return null;
        if (e.ValueKind == JsonValueKind.Number)
            return e.GetRawText();
        if (e.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(e.GetString()))
            return null;
        return e.GetString().Trim();
    }
}
