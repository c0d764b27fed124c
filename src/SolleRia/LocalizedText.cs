/*
 * Builds interface text that is only turned into a string when shown, so each display uses
 * whatever language is current at that moment. The static factories fill exactly one source (a
 * generator, a key with arguments, literal text, or a list of parts), and ToString checks them in
 * that order. Equality and hashing both go through a fingerprint string, so two instances built
 * from the same content compare equal and hash alike.
 */
using System;
using System.Linq;

namespace SolleRia;

/// <summary>
/// Một "câu" hiển thị trên giao diện (log, status, thông báo). Có thể lật ngôn ngữ ngay giữa chừng.
///
/// Câu KHÔNG được kết tinh thành chuỗi tại thời điểm tạo mà giữ ở dạng <b>mã khóa + tham số</b>
/// (hoặc văn bản thuần, nối phần, hàm sinh chuỗi). Mỗi lần <see cref="ToString"/> được gọi, chuỗi
/// được dựng lại theo ngôn ngữ hiện tại.
///
/// ── MỘT GIÁ TRỊ, BỐN DẠNG ──
///
/// 1. <b>Khóa + tham số</b> — cho mọi thông báo cố định; bản dịch là một mẫu có chỗ điền &#123;0&#125;.
/// 2. <b>Văn bản thuần</b> — dùng khi nội dung đến từ bên ngoài (exception, đường dẫn, lời người dùng)
///    và không cần dịch.
/// 3. <b>Nối phần</b> — thay cho <c>xau1 + xau2 + ...</c>, mỗi phần có thể là câu hoặc object.
/// 4. <b>Hàm sinh chuỗi</b> — gọi lại mỗi lần hiển thị.
///
/// Hai câu được so sánh theo giá trị (cùng khóa + cùng tham số = cùng câu), không theo tham chiếu.
/// </summary>
public sealed class LocalizedText : IEquatable<LocalizedText>
{
	private readonly string khoaCau;                 // khóa dịch
	private readonly string vanBanTho;               // văn bản đã là kết quả (không dịch thêm)
	/// <summary>
	/// Also holds the parts list when neither a key nor literal text is set, so ToString and the
	/// fingerprint read it for both forms.
	/// </summary>
	private readonly object[] danhSachThamSo;        // tham số (null được thay bằng mảng rỗng)
	/// <summary>
	/// Only the Theo overload that takes a context delegate sets this; the delegate is called again
	/// on every ToString.
	/// </summary>
	private readonly Func<GoiGiaoDien> layNguCanh;   // ngữ cảnh ngôn ngữ (null = dùng NgonNgu)
	private readonly Func<string> hamSinh;           // hàm sinh chuỗi tại thời điểm hiển thị

	private LocalizedText(string khoa, string vanBan, object[] thamSo, Func<GoiGiaoDien> ngucanh, Func<string> ham)
	{
		khoaCau = khoa;
		vanBanTho = vanBan;
		// Normalising here lets ToString and the fingerprint enumerate the array without null
		// checks; for example Theo("k", null) passes a null params array and ends up with zero
		// arguments.
		danhSachThamSo = thamSo ?? Array.Empty<object>();
		layNguCanh = ngucanh;
		hamSinh = ham;
	}

	// ====================================================================
	// Tạo câu
	// ====================================================================

	/// <summary>Câu theo khóa hiển thị, dịch tại <see cref="ToString"/>.</summary>
	public static LocalizedText Theo(string khoa, params object[] thamSo) => new LocalizedText(khoa ?? "", null, thamSo, null, null);

	/// <summary>Biến thể chỉ định rõ giao diện dùng để dịch.</summary>
	public static LocalizedText Theo(Func<GoiGiaoDien> gd, string khoa, params object[] thamSo) => new LocalizedText(khoa ?? "", null, thamSo, gd, null);

	/// <summary>Văn bản thuần. Dùng khi nội dung đến từ bên ngoài (exception, đường dẫn, lời người
	/// dùng) hoặc không cần dịch.</summary>
	public static LocalizedText FromLiteral(string s) => s is null ? null : new LocalizedText(null, s, null, null, null);

	/// <summary>Nối các phần. Mỗi phần được chuyển bằng ToString(); phần null bị bỏ qua.</summary>
	public static LocalizedText FromParts(params object[] phan) => new LocalizedText(null, null, phan, null, null);

	/// <summary>Hàm sinh chuỗi tại THỜI ĐIỂM HIỂN THỊ — được gọi lại mỗi lần ToString() chạy.</summary>
	public static LocalizedText FromDelegate(Func<string> ham) => ham is null ? null : new LocalizedText(null, null, null, null, ham);

	/// <summary>Cho phép viết <c>LocalizedText x = "..."</c> mà không phải gọi FromLiteral(): đưa VĂN
	/// BẢN THUẦN. Để tạo câu theo khóa thì dùng tường minh LocalizedText.Theo(...).</summary>
	public static implicit operator LocalizedText(string s) => FromLiteral(s);

	/// <summary>Câu này có đúng là câu theo khóa đã cho (so khớp tuyệt đối)?</summary>
	public bool HasKey(string khoa) => string.Equals(khoaCau, khoa, StringComparison.Ordinal);

	// ====================================================================
	// Hiển thị
	// ====================================================================

	public override string ToString()
	{
		if (hamSinh is not null)
		{
			// A generator that throws or returns null is shown as an empty string, so displaying
			// text never raises an exception from this branch.
			try { return hamSinh() ?? ""; }
			catch (Exception) { return ""; }
		}
		if (khoaCau is not null)
		{
			// Ưu tiên ngữ cảnh riêng đã gán, nếu không thì dịch qua NgonNgu.
			var gd = layNguCanh?.Invoke();
			// The context is fetched on each call; if the delegate is absent or returns null, the
			// key and arguments go to NgonNgu.Translate instead of that context's Chu.
			return gd is null ? NgonNgu.Translate(khoaCau, danhSachThamSo) : gd.Chu(khoaCau, danhSachThamSo);
		}
		if (vanBanTho is not null) return vanBanTho;
		// Only the parts form reaches this line; string.Concat treats null elements as empty, so
		// FromParts("a", null, 3) gives "a3".
		return string.Concat(danhSachThamSo.Select(b => b?.ToString()));
	}

	// ====================================================================
	// Đẳng trị (giá trị)
	// ====================================================================

	/// <summary>Hai câu bằng nhau khi dấu vân tay giá trị của chúng trùng nhau.</summary>
	public bool Equals(LocalizedText o) => o is not null && string.Equals(DauVanTay(), o.DauVanTay(), StringComparison.Ordinal);
	/// <summary>
	/// Any object that is not a LocalizedText becomes null through the cast and compares unequal.
	/// </summary>
	public override bool Equals(object o) => Equals(o as LocalizedText);
	/// <summary>
	/// Uses the same fingerprint as Equals, so equal texts always share a hash code; the
	/// fingerprint is rebuilt on every call, including for nested text arguments.
	/// </summary>
	public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(DauVanTay());

	// Dấu vân tay: hàm sinh chuỗi so theo tham chiếu, còn lại so theo giá trị
	// (tham số là câu thì dùng dấu vân tay của chính nó).
	private string DauVanTay() => hamSinh != null ? "ham" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(hamSinh)
		: vanBanTho != null ? "t" + vanBanTho
		: (khoaCau != null ? "k" + khoaCau : "o") + "␜" + string.Join("␟", danhSachThamSo.Select(b => b is LocalizedText c ? c.DauVanTay() : b?.ToString())) + "␝";
}
