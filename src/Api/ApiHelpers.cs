/*
 * Classifies key-server errors by code and builds the requests that fetch a key. FetchKeyAsync
 * builds a payload with BuildPayload and forms the address from the server's authority plus a path
 * filtered by NormalizePath. It posts through QuaTang.GoiApi and hands the reply to
 * LicenseGuard.DocKhoa.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolleRia;
using Localization;

namespace Api;

static class ApiHelpers
{
    internal const string CanUpdate="can_cap_nhat";
    internal const string TooManyMachines="bao_may_qua_nhieu";
    internal const string Vpn="vpn";
    internal const string UpdateAction="cap_nhat";
    internal const string CheckAction="kiem_ve";
    internal const string KeyDataPath="/va/khoa-du-lieu";

    /// <summary>
    /// Each check is false for null and looks only at LoiApi.Code.
    /// </summary>
    internal static bool IsUnauthorized(LoiApi loi)=>loi!=null&&loi.Code==Strings.aq();
    internal static bool IsServerBusy(LoiApi loi)=>loi!=null&&(loi.Code==Strings.gO()||loi.Code==Strings.iu());
    internal static bool IsRetryable(LoiApi loi)=>loi!=null&&(loi.Code==Strings.iV()||loi.Code==Strings.hf()||
        loi.Code==Strings.hB()||loi.Code==Strings.iv()||loi.Code==Strings.iW());

    internal static string NormalizePath(string path)
    {
        string s=(path??Strings.C()).Trim();
        // The trimmed path must be 2 to 100 characters long, start with '/', avoid two substrings
        // and not end with Strings.Bp(); otherwise the fixed fallback Strings.iw() is returned.
        if(s.Length<2||s.Length>100||s[0]!='/'||s.Contains(Strings.eD())||s.Contains(Strings.IH())||
           s.EndsWith(Strings.Bp(),StringComparison.Ordinal))
            return Strings.iw();
        // c>=128 rejects non-ASCII, so only ASCII letters and digits pass IsLetterOrDigit; for
        // example "/a b" falls back because of the space.
        foreach(char c in s)
            if(c>=128||(!char.IsLetterOrDigit(c)&&c!='/'&&c!='.'&&c!='_'&&c!='-'))
                return Strings.iw();
        return s;
    }

    static async Task<string> ReadTokenAsync(Func<Task<string>> nguon)
    {
        // A missing source or a blank token throws LoiApi with status 403; a valid token is
        // returned trimmed.
        string token=nguon==null?null:await nguon();
        if(string.IsNullOrWhiteSpace(token))
            throw new LoiApi(Strings.iu(),403,NgonNgu.Translate(Strings.Ms()));
        return token.Trim();
    }

    internal static Dictionary<string,object> BuildPayload(string version,string product,int limit,bool force,bool skip=false)
    {
        var payload=new Dictionary<string,object>{{Strings.gl(),version},{Strings.gO(),product},{Strings.iX(),limit},{Strings.ix(),1},
            {Strings.bI(),NgonNgu.Hien}};
        // force wins when both flags are set, and with neither flag the key is left out of the
        // payload.
        if(force)payload[Strings.iY()]=Strings.Ck();
        else if(skip)payload[Strings.iY()]=Strings.iy();
        return payload;
    }
    internal static string BuildUrl(Uri baseUri,string path)=>baseUri.GetLeftPart(UriPartial.Authority)+NormalizePath(path);

    /// <summary>
    /// Asks the key server at api (pinned client) for the licence key of this machine, with the token
    /// from layToken as the request's credential, and returns the reply's key. Left: savedId, which no
    /// other request sends beside the machine code; ghi and source, since the write they stand for
    /// (WriteKeyFile after LicenseGuard.IsFromSource, as RefreshMachineInfoAsync does) takes the
    /// game's Element folder, which no argument names.
    /// </summary>
    internal static async Task<byte[]> DownloadUpdateAsync(HttpClient client,Uri api,Uri source,string maMay,int limit,string product,int dongCo,int build,string savedId,
        Func<Task<string>> layToken,Action<string,string> ghi,CancellationToken ct,bool force,bool skip,string path)
    {
        client.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue(Strings.lu(),await ReadTokenAsync(layToken));
        return await FetchKeyAsync(client,api,path,dongCo.ToString(System.Globalization.CultureInfo.InvariantCulture),product,limit,force,skip,ct,maMay,build);
    }

    static async Task<byte[]> FetchKeyAsync(HttpClient client,Uri uri,string path,string version,string product,int limit,
        bool force,bool skip,CancellationToken ct,string maMay,int build)
    {
        var payload=BuildPayload(version,product,limit,force,skip);
        // The engine version (version), the machine code and the installed build go under the keys
        // the session request (GameSession.BuildPayload) and the machine report send them with.
        payload[Strings.Cq()]=maMay;
        payload[Strings.CQ()]=build;
        // With skip the reply is not parsed and an empty array is returned; otherwise the result
        // is null when the reply has no valid key. A LoiApi with code Strings.iV() is rethrown
        // with the same code and status but a different translated message.
        try{var traLoi=await QuaTang.GoiApi(client,HttpMethod.Post,BuildUrl(uri,path),payload,null,ct);return skip?new byte[0]:LicenseGuard.DocKhoa(traLoi);}
        catch(LoiApi loi)when(loi.Code==Strings.iV()){throw new LoiApi(Strings.iV(),loi.HttpStatus,NgonNgu.Translate(Strings.MS()));}
    }
}
