/*
 * The state that CuaSoChinh's update, check and launch steps hand to the work they start: each class
 * carries its owner window and the values one step gathered, and its methods are that work.
 */
using System.Diagnostics;
using System.Text.Json;
using Api;

namespace SolleRia;

public sealed partial class CuaSoChinh
{
    /// <summary>Writes the checked items into the game's file ledger under the machine code.</summary>
    private sealed class PlayRecorder
    {
        public CuaSoChinh Owner; public List<MucTai> Items; public string MachineCode;
        public void Record() => KiemTepGame.GhiNhanVaoSo(Owner.GameFolder, MachineCode, Items);
    }

    /// <summary>The game processes a confirmation listed; CloseProcesses ends them and lists what still runs.</summary>
    private sealed class ChunkContext
    {
        public CuaSoChinh Owner; public List<Game.TienTrinhGame> Processes;
        public List<Game.TienTrinhGame> CloseProcesses()
        {
            foreach (var t in Processes)
                try { using var p = Process.GetProcessById(t.Id); p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
            return Owner.ListGameProcesses();
        }
    }

    /// <summary>Repair: without a Plan the whole update runs (RunUpdate), else BoTaiGame runs the Plan in Mode (RunPlan).</summary>
    private sealed class RepairWorkflow
    {
        public CuaSoChinh Owner; public DayDu Plan; public CheDoTai Mode;
        public Task<KetQuaCapNhat> RunUpdate(Action<TienDo> tienDo, CancellationToken huy) => Owner.RunUpdateAsync(tienDo, huy);
        public LocalizedText UpdateText(KetQuaCapNhat kq) => Owner.BuildResultText(kq);
        public async Task<KetQuaCapNhat> RunPlan(Action<TienDo> tienDo, CancellationToken huy)
        {
            var bo = new BoTaiGame(Owner.GameFolder, Owner.httpClient, Owner.DownloadUri) { GameDangChay = () => Game.DangChay(Owner.GameFolder) };
            bo.TienDo += tienDo;
            return (await bo.Chay(Plan, Mode, huy)).Key;
        }
        public LocalizedText PlanText(KetQuaCapNhat kq) => Owner.BuildUpdateNotice(kq);
    }

    /// <summary>Brings back missing package entries (Files) by name through the release's loose files.</summary>
    private sealed class ClientUpdater
    {
        public CuaSoChinh Owner; public ReleaseManifest Release; public TrangThaiCai InstallState; public List<string> Files;
        public Task<KetQuaCapNhat> Restore(Action<TienDo> tienDo, CancellationToken huy)
        {
            var bo = new BoCapNhat(Owner.GameFolder, Owner.httpClient, Owner.BaseUri) { XinKhoa = Owner.DownloadChunkAsync };
            bo.TienDo += tienDo;
            return bo.TaiLaiDrm(Release, InstallState, Files, huy);
        }
    }

    /// <summary>A key request: pin abk, API address abl, machine code abm; A fetches the licence token.</summary>
    private sealed class ChainDownloadTask
    {
        public CuaSoChinh abj; public ChungChiGhim abk; public Uri abl; public string abm;
        public Task<string?> A() => abj.FetchTokenAsync(abl, abk, abm, true);
    }

    /// <summary>As ChainDownloadTask for a chunk key, without the cached session.</summary>
    private sealed class ChainDownloadFallback
    {
        public CuaSoChinh abo; public ChungChiGhim abp; public Uri abq; public string abr;
        public Task<string?> A() => abo.FetchTokenAsync(abq, abp, abr, false);
    }

    /// <summary>One session request: A() builds a fresh body, A(token) posts it again for a session refresh.</summary>
    private sealed class ApiRequestContext
    {
        public CuaSoChinh Owner; public ChungChiGhim Certificate; public string Token, Key, Address;
        public Dictionary<string, string> Headers; public Func<Dictionary<string, object>> BodyFactory;
        public Dictionary<string, object> A() => GameSession.BuildPayload(Key, Token, null, Headers);
        public Task<JsonElement> A(CancellationToken huy) => Owner.GetSession(Address, Certificate, true, true)?.PostAuthorized(A(), huy) ?? throw new OperationCanceledException(huy);
    }
}
