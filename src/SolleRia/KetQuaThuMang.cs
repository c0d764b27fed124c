/* Result of KiemMang.ThuTcp: the host:port probed, the failure kind and its localized detail. */
namespace SolleRia;

public sealed class KetQuaThuMang
{
    public string May { get; set; }
    public LoiMang Loai { get; set; }
    public string? ChiTiet { get; set; }
    public bool Ok => Loai == LoiMang.Ok;
}
