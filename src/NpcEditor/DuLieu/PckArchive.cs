/*
 * Reads a resource package whose bytes are spread over an ordered list of part files that are
 * treated as one contiguous range. Load collects the parts and their sizes. ReadIndex then checks
 * the leading marker and the 280-byte footer at the end of the range, decodes the index offset and
 * parses each index record into a PackEntry. ReadRange is the only path to file bytes: it maps an
 * absolute offset onto the parts, and Doc, DocKiem and ReadEntry build on it, inflating zlib data
 * when the stored size is below the original. Get keeps one archive per full path in a static
 * cache and reloads it when the size-and-time stamp of its files changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using Api;
using Localization;

namespace NpcEditor.DuLieu;

/// <summary>
///     Một mục bên trong gói .pck: đường dẫn, vị trí &amp; kích thước.
///     <see cref="KichNen" /> &lt; <see cref="Kich" /> thì dữ liệu nén zlib.
/// </summary>
public sealed class PackEntry
{
	/// <summary>
	///     Đường dẫn đầy đủ bên trong gói.
	/// </summary>
	public string DuongDan;

	/// <summary>
	///     Vị trí bắt đầu tính từ đầu cụm tệp .pck.
	/// </summary>
	public long Offset;

	/// <summary>
	///     Kích thước gốc (chưa nén).
	/// </summary>
	public int Kich;

	/// <summary>
	///     Kích thước được lưu. &gt;= <see cref="Kich" /> thì chưa nén.
	/// </summary>
	public int KichNen;

	/// <summary>
	///     276 byte đầu của bản ghi chỉ mục.
	/// </summary>
	internal byte[]? Header;

	/// <summary>
	///     Bản ghi chỉ mục nguyên vẹn: 8 byte kích thước và phần nội dung.
	/// </summary>
	internal byte[]? RawData;
}

/// <summary>
///     Đọc gói tài nguyên .pck gồm nhiều tệp thành phần nối liền nhau; phần đuôi
///     280 byte ở cuối cụm cho biết vị trí và số mục của chỉ mục.
/// </summary>
public sealed class PckArchive
{
	/// <summary>
	///     Khóa XOR cho vị trí chỉ mục.
	/// </summary>
	internal const uint OffsetKey = 2828235874u;

	/// <summary>
	/// Same bit pattern as the int key XORed with each index record's second length word in
	/// ReadIndex.
	/// </summary>
	internal const uint HashSeed = 4054070867u;

	/// <summary>
	///     Dấu nhận diện ở 4 byte đầu gói.
	/// </summary>
	internal const uint MagicHeader = 1305093103u;

	/// <summary>
	///     Giá trị ở đầu phần đuôi.
	/// </summary>
	internal const uint FooterMagic = 4261281518u;

	/// <summary>
	///     Giá trị tại byte 268 của phần đuôi.
	/// </summary>
	internal const uint TrailerMagic = 4027432687u;

	/// <summary>
	///     Phiên bản định dạng tại byte 276 của phần đuôi.
	/// </summary>
	internal const uint Version = 131074u;

	/// <summary>
	///     Kích thước phần đầu của mỗi bản ghi chỉ mục.
	/// </summary>
	internal const int EntryHeaderSize = 276;

	/// <summary>
	///     Kích thước phần đuôi ở cuối cụm.
	/// </summary>
	internal const int FooterSize = 280;

	/// <summary>
	///     Tệp .pck đầu tiên của gói.
	/// </summary>
	public readonly string FilePath;

	/// <summary>
	/// First 12 bytes of the cluster, kept once ReadIndex has checked that the first four equal
	/// MagicHeader.
	/// </summary>
	internal byte[] Prefix;

	/// <summary>
	/// Last FooterSize bytes of the cluster, stored together with Prefix after the leading marker
	/// check passes.
	/// </summary>
	internal byte[] Footer;


	/// <summary>
	///     Tên các tệp cấu thành gói theo thứ tự.
	/// </summary>
	public readonly List<string> Phan = [];

	/// <summary>
	///     Tên gói.
	/// </summary>
	public string Name => Path.GetFileNameWithoutExtension(FilePath);

	/// <summary>
	///     Mục trong gói.
	/// </summary>
	public readonly List<PackEntry> Entries = [];

	/// <summary>
	///     Mục theo đường dẫn đã chuẩn hoá.
	/// </summary>
	private readonly Dictionary<string, PackEntry> entryIndex = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	///     Kích thước từng tệp thành phần (dùng để định vị từ 1 offset tuyệt đối).
	/// </summary>
	private readonly List<long> partSizes = [];

	/// <summary>
	///     Chỉ mục thư mục, dựng khi cần.
	/// </summary>
	private Dictionary<string, List<string>>? directoryIndex;

	/// <summary>
	/// Private, so only Load creates archives, and every instance has its parts, sizes and index
	/// filled before it is returned.
	/// </summary>
	private PckArchive(
		string filePath
		)
	{
		FilePath = filePath;
	}

	/// <summary>
	///     Chuẩn hoá đường dẫn: '/' thành '\', bỏ khoảng trắng và '\' ở đầu, chữ thường.
	/// </summary>
	public static string Chuan(
		string duongDan
		)
	{
		// Null becomes Strings.C() before normalizing; e.g. " /Data/Foo.TXT" becomes "
		// \Data\Foo.TXT", then "\Data\Foo.TXT" after Trim, then "data\foo.txt".
		return (duongDan ?? Strings.C()).Replace('/', '\\').Trim().TrimStart('\\').ToLowerInvariant();
	}

	// ================================================================
	//  Mở gói
	// ================================================================
	/// <summary>
	///     Mở gói bắt đầu từ tệp .pck; tự tìm các tệp thành phần tiếp theo.
	/// </summary>
	public static PckArchive Open(
		string tep
		)
	{
		// The opened file is both the source of the package name and the first part.
		return Load(tep, tep);
	}

	/// <summary>
	///     Mở gói mang tên <paramref name="filePath" />, đọc từ tệp <paramref name="firstPart" />.
	/// </summary>
	private static PckArchive Load(
		string filePath,
		string firstPart
		)
	{
		PckArchive archive = new(filePath);
		archive.Phan.Add(firstPart);
		// Later parts are named from the first part's path without its extension: the unnumbered
		// Strings.c() part comes second, then numbered parts from 1 upward, stopping at the first
		// missing number, so a gap hides every later part.
		string basePath = Path.ChangeExtension(firstPart, null);
		if (File.Exists(basePath + Strings.c())) {
			archive.Phan.Add(basePath + Strings.c());
		}

		for (var i = 1;
		     File.Exists(basePath + Strings.c() + i);
		     i++) {
			archive.Phan.Add(basePath + Strings.c() + i);
		}

		// Sizes are captured once here; ReadRange and TotalSize use them and never re-measure, so
		// later file changes are seen only after a reload through Get.
		foreach (var part in archive.Phan) {
			archive.partSizes.Add(new FileInfo(part).Length);
		}

		// Any index error propagates and no archive is returned.
		archive.ReadIndex();
		return archive;
	}

	/// <summary>
	///     Kích thước toàn cụm, theo <see cref="Phan" />.
	/// </summary>
	internal long TotalSize()
	{
		return partSizes.Sum();
	}

	/// <summary>
	///     Mở tệp thành phần để đọc, cho phép chia sẻ.
	/// </summary>
	private static FileStream OpenShared(
		string path
		)
	{
		// Sharing write and delete lets other processes keep writing or replacing parts while they
		// are open here.
		return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
	}

	/// <summary>
	///     Đọc <paramref name="count" /> byte tại vị trí tuyệt đối <paramref name="offset" /> qua
	///     toàn bộ cụm (tách ở ranh giới tệp thành phần).
	/// </summary>
	private byte[] ReadRange(
		long offset,
		int count
		)
	{
		// Rejects ranges past the recorded total before any file is opened; comparing count with
		// total minus offset avoids overflowing offset + count.
		if (offset < 0 || count < 0 || count > TotalSize() - offset) {
			throw new EndOfStreamException(
				Strings.E() + Path.GetFileName(FilePath) + Strings.e()
				);
		}

		byte[] buffer = new byte[count];
		int read = 0;
		long partStart = 0L;
		// Walks parts in order, with partStart holding part i's absolute start; e.g. sizes 100 and
		// 50, offset 90, count 20: part 0 gives 10 bytes from local offset 90, then part 1 gives
		// the other 10 from local offset 0.
		for (var i = 0;
		     i < Phan.Count && read < count;
		     i++) {
			var partEnd = partStart + partSizes[i];
			long position = offset + read;
			// Parts ending at or before the current position are skipped unopened; each
			// overlapping part is opened fresh for this call only.
			if (position < partEnd) {
				using FileStream stream = OpenShared(Phan[i]);
				stream.Seek(position - partStart, SeekOrigin.Begin);
				var remaining = (int)Math.Min(count - read, partEnd - position);
				while (remaining > 0) {
					var chunk = stream.Read(buffer, read, remaining);
					// A part that is shorter on disk than its recorded size throws here instead of
					// looping forever.
					if (chunk <= 0) {
						throw new EndOfStreamException(
							Strings.D() + Path.GetFileName(Phan[i]) + Strings.d()
							);
					}

					read += chunk;
					remaining -= chunk;
				}
			}

			partStart = partEnd;
		}

		if (read < count) {
			throw new EndOfStreamException(
				Strings.E() + Path.GetFileName(FilePath) + Strings.e()
				);
		}

		return buffer;
	}

	/// <summary>
	///     Đọc phần đầu, phần đuôi và chỉ mục của gói.
	/// </summary>
	private void ReadIndex()
	{
		// Only the first four of these 12 bytes are checked; all 12 are kept in Prefix.
		var prefix = ReadRange(0L, 12);
		if (BitConverter.ToUInt32(prefix, 0) != MagicHeader) {
			string directoryName = Path.GetDirectoryName(FilePath);
			string fileName = Path.GetFileName(FilePath);
			// On a marker mismatch, the file name and neighbouring files only choose which of two
			// messages the exception carries; both cases throw.
			var knownName = string.Equals(fileName, Strings.F(), StringComparison.OrdinalIgnoreCase) ||
			                string.Equals(fileName, Strings.f(), StringComparison.OrdinalIgnoreCase) ||
			                string.Equals(fileName, Strings.G(), StringComparison.OrdinalIgnoreCase);
			var otherFormat = (File.Exists(FilePath + Strings.g()) ||
			                   (directoryName != null && File.Exists(Path.Combine(directoryName, Strings.H())))) | knownName;
			throw new InvalidDataException(
				Path.GetFileName(FilePath) + (otherFormat ? Strings.I() : Strings.h())
				);
		}

		var total = TotalSize();
		// The footer is the final 280 bytes of the whole cluster, so it can span the last two
		// parts.
		var footer = ReadRange(total - FooterSize, FooterSize);
		Prefix = prefix;
		Footer = footer;
		// Footer layout: marker at 0, XOR-encoded index offset at 8, marker at 268, entry count at
		// 272, version at 276; the version is checked before the markers.
		var version = BitConverter.ToUInt32(footer, 276);
		if (version != Version) {
			throw new InvalidDataException(
				Path.GetFileName(FilePath) + Strings.i() + version.ToString(Strings.J()) + Strings.j()
				);
		}

		if (BitConverter.ToUInt32(footer, 0) != FooterMagic ||
		    BitConverter.ToUInt32(footer, 268) != TrailerMagic) {
			throw new InvalidDataException(
				Path.GetFileName(
					FilePath
				) + Strings.K()
				);
		}

		var entryCount = BitConverter.ToInt32(footer, 272);
		// XOR with OffsetKey recovers the absolute offset, which must lie after byte 0 and before
		// the footer, since the index runs from there to the footer's start.
		var indexOffset = BitConverter.ToUInt32(footer, 8) ^ OffsetKey;
		if (indexOffset <= 0 || indexOffset >= total - FooterSize || entryCount < 0) {
			throw new InvalidDataException(
				Path.GetFileName(
					FilePath
				) + Strings.k()
				);
		}

		// The index is everything between its offset and the footer, read as one block.
		var index = ReadRange(indexOffset, (int)(total - FooterSize - indexOffset));
		// Entry names are decoded with Windows code page 936.
		Encoding encoding = Encoding.GetEncoding(936);
		var pos = 0;
		for (var i = 0;
		     i < entryCount;
		     i++) {
			// Each record starts with two 4-byte words, so fewer than 8 bytes left before
			// entryCount records are read means the index is truncated.
			if (pos + 8 > index.Length) {
				throw new InvalidDataException(
					Path.GetFileName(FilePath) + Strings.L() +
					i + Strings.e()
					);
			}

			// Both words hold the stored record size under different XOR keys (the int forms of
			// OffsetKey and HashSeed); they must agree, be positive and fit in the rest of the
			// index.
			var size = (int)BitConverter.ToUInt32(index, pos) ^ -1466731422;
			var check = (int)BitConverter.ToUInt32(index, pos + 4) ^ -240896429;
			pos += 8;
			if (size != check || size <= 0 || pos + size > index.Length) {
				throw new InvalidDataException(
					Path.GetFileName(FilePath) + Strings.l() + i +
					Strings.M()
					);
			}

			// A record shorter than 276 bytes holds a zlib-compressed header, which is inflated up
			// to 276 bytes; otherwise the first 276 stored bytes are the header as is.
			var header = size < EntryHeaderSize
				? Inflate(index, pos, size, EntryHeaderSize)
				: index.Skip(pos).Take(EntryHeaderSize).ToArray();
			// Inflation that stops early yields a short header, which is rejected here before the
			// fixed offsets below are read.
			if (header.Length != EntryHeaderSize) {
				throw new InvalidDataException(
					Path.GetFileName(FilePath) + Strings.l() +
					i + Strings.m() + header.Length +
					Strings.N() + EntryHeaderSize + Strings.n()
					);
			}

			// RawData keeps the two length words plus the stored bytes, copied before pos moves
			// past them.
			var record = new byte[8 + size];
			Buffer.BlockCopy(index, pos - 8, record, 0, record.Length);
			pos += size;
			// Header layout: name in bytes 0–259, ending at the first zero byte (all 260 bytes if
			// there is none), offset at 260, original size at 264, stored size at 268.
			var nameEnd = Array.IndexOf(header, (byte)0, 0, 260);
			PackEntry entry = new() {
				DuongDan = encoding.GetString(header, 0, nameEnd < 0 ? 260 : nameEnd),
				Offset = BitConverter.ToUInt32(header, 260),
				Kich = BitConverter.ToInt32(header, 264),
				KichNen = BitConverter.ToInt32(header, 268),
				Header = header,
				RawData = record
			};
			Entries.Add(entry);
			// Entries keeps every record, but a later record whose normalized path repeats an
			// earlier one replaces it in the lookup.
			entryIndex[Chuan(entry.DuongDan)] = entry;
		}
	}

	/// <summary>
	///     Giải nén zlib.
	/// </summary>
	private static byte[] Inflate(
		byte[] data,
		int offset,
		int length,
		int size
		)
	{
		using MemoryStream input = new(data, offset, length);
		using ZLibStream zLibStream = new(input, CompressionMode.Decompress);
		using MemoryStream output = new();
		// Reading stops once size bytes are written or the stream ends, so a short stream returns
		// fewer bytes without error and extra data is ignored; size 0 returns an empty array.
		var buffer = new byte[Math.Min(size, 81920)];
		int chunk;
		while (output.Length < size &&
		       (chunk = zLibStream.Read(buffer, 0, (int)Math.Min(buffer.Length, size - output.Length))) > 0) {
			output.Write(buffer, 0, chunk);
		}

		return output.ToArray();
	}

	// ================================================================
	//  Tra cứu & đọc dữ liệu mục
	// ================================================================
	/// <summary>
	///     Tìm mục theo đường dẫn, null nếu không có.
	/// </summary>
	public PackEntry Find(
		string duongDan
		)
	{
		// Three lookups: the normalized key as given, then that key with the package-name prefix
		// (lowercased Name plus Strings.O()) removed, then with it added when it was absent.
		var key = Chuan(duongDan);
		if (entryIndex.TryGetValue(key, out var value)) {
			return value;
		}

		var prefix = Name.ToLowerInvariant() + Strings.O();
		if (key.StartsWith(
			    prefix,
			    StringComparison.Ordinal
		    ) &&
		    entryIndex.TryGetValue(key[prefix.Length..], out value)) {
			return value;
		}

		if (!key.StartsWith(
			    prefix,
			    StringComparison.Ordinal
		    ) &&
		    entryIndex.TryGetValue(prefix + key, out value)) {
			return value;
		}

		return null;
	}

	/// <summary>
	///     Đọc mục (giải nén nếu cần).
	/// </summary>
	public byte[] Doc(
		PackEntry entry
		)
	{
		var data = ReadRange(entry.Offset, entry.KichNen);
		// A stored size not below the original means the bytes are raw and returned unchanged.
		if (entry.KichNen >= entry.Kich) {
			return data;
		}

		// Inflates at most Kich bytes; a stream that ends sooner yields a shorter array without
		// error, unlike DocKiem.
		return Inflate(data, 0, data.Length, entry.Kich);
	}

	/// <summary>
	///     Đọc mục có kiểm tra: giải nén phải ra đúng Kich byte.
	/// </summary>
	public byte[] DocKiem(
		PackEntry entry
		)
	{
		var data = ReadRange(entry.Offset, entry.KichNen);
		if (entry.KichNen >= entry.Kich) {
			return data;
		}

		using MemoryStream input = new(data);
		using ZLibStream zLibStream = new(input, CompressionMode.Decompress);
		using MemoryStream output = new();
		// Inflates the whole stream with no cap, so any length other than Kich, longer or shorter,
		// throws.
		zLibStream.CopyTo(output);
		if (output.Length != entry.Kich) {
			throw new InvalidDataException(
				entry.DuongDan + Strings.o() +
				output.Length +
				Strings.P() + entry.Kich + Strings.n()
				);
		}

		return output.ToArray();
	}

	/// <summary>
	///     Đọc dữ liệu được lưu (chưa giải nén) của mục.
	/// </summary>
	internal byte[]? ReadEntry(
		PackEntry entry
		)
	{
		// Returns the stored bytes unchanged, compressed or not.
		return ReadRange(entry.Offset, entry.KichNen);
	}

	/// <summary>
	///     Mở tệp thành phần để đọc.
	/// </summary>
	internal static FileStream OpenFile(
		string path
		)
	{
		return OpenShared(path);
	}

	/// <summary>
	///     Giải nén zlib toàn bộ <paramref name="data" /> thành tối đa <paramref name="size" /> byte.
	/// </summary>
	internal static byte[] DecompressAll(byte[] data, int size)
	{
		// Same cap as Inflate: at most size bytes, fewer if the stream ends first.
		return Inflate(data, 0, data.Length, size);
	}

	/// <summary>
	///     Khóa bộ đệm của gói: dấu tệp, có tiền tố khi đường dẫn được ánh xạ.
	/// </summary>
	internal static string GetCacheKey(string path)
	{
		string mapped = PathMapper.MapPath(path);
		if (mapped != null) {
			// The Strings.p() prefix keeps a mapped path's key apart from an unmapped one with the
			// same stamp.
			return Strings.p() + GetFileStamp(mapped);
		}

		return GetFileStamp(path);
	}

	/// <summary>
	///     Dấu của gói: kích thước và giờ sửa cuối của tệp và các tệp thành phần;
	///     null nếu tệp không có.
	/// </summary>
	internal static string GetFileStamp(string path)
	{
		// A missing main file gives null, which Get turns into FileNotFoundException.
		FileInfo fileInfo = new FileInfo(path);
		if (!fileInfo.Exists)
		{
			return null;
		}
		StringBuilder builder = new StringBuilder();
		// Each file adds "length@ticks", so a change in any size or last write time, or a part
		// appearing or vanishing, changes the stamp.
		builder.Append(fileInfo.Length).Append('@').Append(fileInfo.LastWriteTimeUtc.Ticks);
		string basePath = Path.ChangeExtension(path, null);
		int i = 0;
		while (true)
		{
			// Walks parts from the main path without its extension, stopping at the first missing
			// one.
			FileInfo partInfo = new FileInfo(basePath + Strings.c() + ((i == 0) ? Strings.C() : i.ToString()));
			if (!partInfo.Exists)
			{
				break;
			}
			builder.Append('|').Append(partInfo.Length).Append('@')
				.Append(partInfo.LastWriteTimeUtc.Ticks);
			i++;
		}
		return builder.ToString();
	}


	/// <summary>
	///     Bộ đệm gói theo đường dẫn đầy đủ.
	/// </summary>
	private static readonly Dictionary<string, CacheSlot> cache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	///     Lấy gói từ bộ đệm; mở lại khi các tệp của gói đã thay đổi.
	/// </summary>
	public static PckArchive Get(
		string tep
		)
	{
		// Slots are keyed by the full path, so different relative spellings of one file share a
		// slot.
		var fullPath = Path.GetFullPath(tep);
		var sourcePath = PathMapper.MapPath(fullPath) ?? fullPath;
		var stamp = GetFileStamp(sourcePath);
		if (stamp == null) {
			throw new FileNotFoundException(
				Strings.Q() + fullPath, fullPath
			);
		}

		// Prefixing the stamp of a mapped path forces a reload if mapping starts or stops while
		// the files stay the same.
		if (sourcePath != fullPath) {
			stamp = Strings.p() + stamp;
		}

		CacheSlot slot;
		// The global lock only finds or creates the slot; loading runs under the slot's own gate,
		// so different packages can load in parallel and one package loads only once.
		lock (cache) {
			if (!cache.TryGetValue(fullPath, out slot)) {
				cache[fullPath] = slot = new CacheSlot();
			}
		}

		lock (slot.gate) {
			// A load runs only when the stamp differs, so a failure is stored with its stamp and
			// rethrown with its original stack trace on every call until the files change.
			if (slot.Stamp != stamp) {
				try {
					// fullPath names the archive and sourcePath is read as its first part.
					slot.Package = Load(fullPath, sourcePath);
					slot.Error = null;
				}
				catch (Exception source) {
					slot.Package = null;
					slot.Error = ExceptionDispatchInfo.Capture(source);
				}

				slot.Stamp = stamp;
			}

			if (slot.Error != null) {
				slot.Error.Throw();
			}

			return slot.Package;
		}
	}

	/// <summary>
	///     Như <see cref="Get" /> nhưng trả null khi tệp không có hoặc có lỗi.
	/// </summary>
	public static PckArchive LayHoacNull(
		string tep
		)
	{
		try {
			// Any exception from Get, including a stored load failure, becomes null.
			return string.IsNullOrEmpty(tep) || !File.Exists(tep) ? null : Get(tep);
		}
		catch (Exception) {
			return null;
		}
	}

	/// <summary>
	///     Xóa bộ đệm: toàn bộ, hoặc chỉ của một tệp.
	/// </summary>
	public static void ClearCache(
		string tep = null
		)
	{
		lock (cache) {
			if (tep == null) {
				cache.Clear();
			}
			else {
				// The next Get for that path creates a new slot and reloads.
				cache.Remove(Path.GetFullPath(tep));
			}
		}
	}


	/// <summary>
	///     Chỉ mục thư mục: đường dẫn thư mục -&gt; các đường dẫn mục trong đó (dựng một lần).
	/// </summary>
	internal Dictionary<string, List<string>> GetDirectoryIndex()
	{
		// Built on the first call and kept, so later changes to Entries are not reflected.
		var index = directoryIndex;
		if (index != null) {
			return index;
		}

		index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		var prefix = Name.ToLowerInvariant() + Strings.O();
		foreach (PackEntry entry in Entries) {
			var path = Chuan(entry.DuongDan);
			if (!path.StartsWith(
				    prefix,
				    StringComparison.Ordinal
			    )) {
				// Paths without the package-name prefix get it, giving every key the prefixed form
				// that Find also accepts.
				path = prefix + path;
			}

			// Groups by the text before the last backslash; every entry path is added, duplicates
			// included.
			var slash = path.LastIndexOf('\\');
			if (!index.TryGetValue(
				    path[..slash],
				    out var value
			    )) {
				value = [];
				index[
						path[..slash]
					]
					= value;
			}

			value.Add(path);
		}

		return directoryIndex = index;
	}

	/// <summary>
	///     Một ô của bộ đệm gói.
	/// </summary>
	private sealed class CacheSlot
	{
		/// <summary>
		/// Stamp of the last load attempt, compared in Get to decide whether to reload.
		/// </summary>
		internal string Stamp;

		/// <summary>
		/// Set by a successful load; null after a failure.
		/// </summary>
		internal PckArchive Package;

		/// <summary>
		/// Captured failure of the last load, rethrown by Get; null after success.
		/// </summary>
		internal ExceptionDispatchInfo Error;

		/// <summary>
		/// Per-slot lock that serializes loads and reads of one path.
		/// </summary>
		internal readonly object gate = new();
	}
}
