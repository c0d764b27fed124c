/*
 * Starts the launcher by finding the game root, either from an explicit option, the launcher's own
 * folder, a saved path or a folder the user picks, and otherwise hands off to a copy of itself
 * placed in the game folder. Once a root is known, a per-root named mutex lets only one launcher
 * run on that root. It then cleans up leftovers from updates, loads the skin and language, picks
 * how web links are shown, and runs the main window. LaunchContext holds the state that the
 * web-link callbacks need after Main returns control to the message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using SolleRia;
namespace Api{static class Bootstrap{
internal const string ChannelTagOne=@"HuyenVu";internal const string ChannelTagTwo=@"LongChu";
[DllImport("kernel32.dll",EntryPoint="GetModuleHandleW",CharSet=CharSet.Unicode)]private static extern IntPtr GetModuleHandle(string moduleName);
[DllImport("user32.dll")]private static extern bool SetProcessDPIAware();
[DllImport("kernel32.dll",EntryPoint="GetProcAddress",CharSet=CharSet.Ansi,ExactSpelling=true)]private static extern IntPtr GetProcAddress(IntPtr module,string procName);
/// <summary>
/// A root found without an explicit option is dropped when this executable's bundle differs from
/// the one recorded under src\out; the search then restarts from that root's parent folder.
/// </summary>
[STAThread]static int Main(string[] args){var context=new LaunchContext();Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);try{SetProcessDPIAware();}catch(Exception){}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);var options=ThamSo.Doc(args);string exePath=System.Reflection.Assembly.GetEntryAssembly().Location;string baseDir=AppContext.BaseDirectory.TrimEnd('\\','/');string root=ThuMucGame.Tim(options.Goc,baseDir);var searchDir=baseDir;if(root!=null&&string.IsNullOrEmpty(options.Goc)&&IsOtherBundle(root,exePath)){searchDir=Path.GetDirectoryName(root)??baseDir;root=null;}
// The saved language is normalized first and falls back to "vn", so dialogs shown before the skin
// loads already use a language.
root=root??FindGameRoot(options,exePath,searchDir);if(root==null)return 1;context.GameFolder=new ThuMucGame(root);var state=TrangThaiCai.Doc(context.GameFolder.TepTrangThai);NgonNgu.Dat(NgonNgu.ChuanHoa(state.NgonNgu)??@"vn");
// The mutex name is "Mb_" plus the first 16 hex characters of the SHA-256 of the lowercased root
// path, so two spellings of the same path that differ only in letter case share one lock.
string mutexName=@"Mb_"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context.GameFolder.Goc.ToLowerInvariant()))).Substring(0,16);
// After a self-update the new process waits up to 20 s for the old one to release the lock;
// otherwise it does not wait. An abandoned mutex is owned by the caller, so it counts as acquired.
using var mutex=new Mutex(false,mutexName);bool acquired;try{acquired=mutex.WaitOne(options.SauTuCapNhat?20000:0);}catch(AbandonedMutexException){acquired=true;}
bool mono=Type.GetType(@"Mono.Runtime")!=null;using var lockFile=mono&&acquired?LockFile(mutexName,options.SauTuCapNhat?20000:0):null;if(mono&&lockFile==null)acquired=false;
if(!acquired){MessageBox.Show(NgonNgu.Chu(@"He thong khong chap nhan vao voi ngan"),@"Manh Bang",MessageBoxButtons.OK,MessageBoxIcon.Information);return 2;}
// Every step from here runs inside the try, so the finally releases the mutex even when startup
// throws. The earlier early return, when the mutex or (under Mono) the file lock was refused,
// releases nothing.
try{TuCapNhat.DonDongCoNhieuTep(baseDir);TuCapNhat.DonBanCu(baseDir,context.GameFolder.ThuMucLauncher);TuCapNhat.DonBanSaoCu(exePath);
// The language is set again after the skin loads, because CuaSoChinh.NgonNguLucMo combines the
// saved state with the skin.
var notes=new System.Collections.Generic.List<string>();TuCapNhat.ApGiaoDienCho(Path.Combine(context.GameFolder.ThuMucLauncher,Localization.Strings.df()));GoiGiaoDien skin=GoiGiaoDien.Nap(options.GiaoDien,context.GameFolder.ThuMucLauncher,notes,exePath);NgonNgu.GoiHien=skin;NgonNgu.Dat(CuaSoChinh.NgonNguLucMo(state,skin));context.MainWindow=new CuaSoChinh(options,context.GameFolder,skin,exePath,notes);context.WebViewVersion=GetWebViewVersion();
// Pages are embedded only when GetWebViewVersion returned null and a WebView2 runtime is found. In
// every other case HandleNavigation receives them.
Game.MoTrangNhung=context.WebViewVersion==null&&IsWebViewAvailable()?new Func<Uri,string,bool,bool>(context.ShowWebPage):new Func<Uri,string,bool,bool>(context.HandleNavigation);Game.CoPhienBanWebView=context.WebViewVersion!=null;Game.MoTrangNhungPhien=context.WebViewVersion==null&&IsWebViewAvailable()?new Func<Uri,string,GameSession,bool>(context.ShowWebPageWithHandler):null;
Application.Run(context.MainWindow);}finally{mutex.ReleaseMutex();}
return 0;}
/// <summary>
/// A folder name that the skin's server entry accepts wins. Otherwise GameLC is used, or GameLC_LM
/// when only that one exists.
/// </summary>
internal static string GetGameFolder(GoiGiaoDien skin,string baseDir){string? folderName=skin?.MayChu?.ThuMucTaiHopLe();if(folderName!=null)return Path.Combine(baseDir,folderName);string folder=Path.Combine(baseDir,@"GameLC");if(!Directory.Exists(folder)&&Directory.Exists(Path.Combine(baseDir,@"GameLC_LM")))folder=Path.Combine(baseDir,@"GameLC_LM");return folder;}
/// <summary>
/// Returns false when nothing is expected, and whenUnknown when the actual value is missing.
/// Otherwise it compares ignoring case: ("A","a") gives false and ("A","B") gives true.
/// </summary>
internal static bool IsOtherVersion(string? expected,string? actual,bool whenUnknown){if(string.IsNullOrEmpty(expected))return false;if(string.IsNullOrEmpty(actual))return whenUnknown;return !string.Equals(expected,actual,StringComparison.OrdinalIgnoreCase);}
static bool IsOtherBundle(string gameRoot,string exePath)=>IsOtherVersion(GoiGiaoDien.DocBoCuaExe(exePath),GoiGiaoDien.DocBoThuMuc(Path.Combine(gameRoot,@"src",@"out")),false);
/// <summary>
/// Mono's named mutexes are seen by their own process only, so there the same name also takes a
/// byte lock on a file in the temp folder, which holds across processes. Null when another process
/// still holds it after waitMs.
/// </summary>
internal static FileStream? LockFile(string name,int waitMs){var file=new FileStream(Path.Combine(Path.GetTempPath(),name+@".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite);for(var clock=Stopwatch.StartNew();;Thread.Sleep(200)){try{file.Lock(0,1);return file;}catch(IOException)when(clock.ElapsedMilliseconds<waitMs){}catch(IOException){file.Dispose();return null;}}}
/// <summary>
/// Sizes are compared before hashing, so files of different length are never read. Any I/O error
/// counts as "not equal".
/// </summary>
static bool FilesEqual(string first,string second){try{if(new FileInfo(first).Length!=new FileInfo(second).Length)return false;using var firstStream=new FileStream(first,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);using var secondStream=new FileStream(second,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);return SHA256.HashData(firstStream).AsSpan().SequenceEqual(SHA256.HashData(secondStream));}catch(Exception){return false;}}
/// <summary>
/// A missing target is copied fresh, and an identical one is kept. A differing target is replaced
/// only when its bundle differs or cannot be read, and in that case the old file is moved to
/// ".old", overwriting any earlier backup. A differing file with the same bundle stays untouched.
/// </summary>
internal static string EnsureLauncherCopy(string targetDir,string sourcePath,string? fileName,string? bundle){Directory.CreateDirectory(targetDir);string target=Path.Combine(targetDir,fileName??Path.GetFileName(sourcePath));if(!File.Exists(target)){File.Copy(sourcePath,target);return target;}if(FilesEqual(sourcePath,target))return target;if(IsOtherVersion(bundle,GoiGiaoDien.DocBoCuaExe(target),true)){File.Move(target,target+@".old",true);File.Copy(sourcePath,target);}return target;}
/// <summary>
/// Checks run in order: explicit root, then the search folder itself, then the skin loaded from
/// searchDir\src.
/// </summary>
static string? FindGameRoot(ThamSo options,string exePath,string searchDir){if(!string.IsNullOrEmpty(options.Goc)&&Directory.Exists(options.Goc)&&ThuMucGame.TaiVaoDuoc(options.Goc,null))return Path.GetFullPath(options.Goc);if(ThuMucGame.TaiVaoDuoc(searchDir,exePath))return searchDir;GoiGiaoDien skin=GoiGiaoDien.Nap(options.GiaoDien,Path.Combine(searchDir,@"src"),null,exePath);
string? bundle=skin.MayChu.BoHopLe(),launcherFile=skin.MayChu.TepLauncherHopLe();string gameFolder=GetGameFolder(skin,searchDir);if(string.Equals(Path.GetFileName(searchDir.TrimEnd('\\')),Path.GetFileName(gameFolder),StringComparison.OrdinalIgnoreCase))return searchDir;
// The remembered root is stored per bundle under LocalApplicationData, with an unsuffixed file
// when the skin names no bundle.
string savedRootFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"ManhBang",bundle==null?@"last-game-root.txt":@"last-game-root."+bundle+@".txt");string savedRoot;
// The saved root is tried only when the expected game folder is absent, and only if it still
// passes ThuMucGame.LaGoc.
if(!Directory.Exists(gameFolder)&&File.Exists(savedRootFile)){savedRoot=File.ReadAllText(savedRootFile).Trim();if(ThuMucGame.LaGoc(savedRoot))return savedRoot;}
// When the game folder exists, or the user confirms, a copy of the launcher is started there and
// null is returned, so Main exits with 1.
NgonNgu.Dat(skin.NgonNguDau());NgonNgu.GoiHien=skin;if(Directory.Exists(gameFolder)||HopThoaiLC.Hoi(null,skin,skin.Chu(@"Giao dien {0} bao game dong goi bo co ten thu muc khac.",skin.Chu(@"Mac dinh")),skin.Chu(@"Launcher o:{0}{0}{1}{0}{0}Xac nhan chon thu muc goc khi tim thay.",Environment.NewLine,searchDir,Path.GetFileName(gameFolder)))){StartLauncherCopy(gameFolder,exePath,options,launcherFile,bundle);return null;}
using var dlg=new FolderBrowserDialog{Description=NgonNgu.Chu(@"Khong tim thay muc game goc")};
// The dialog repeats until it is cancelled. A real root is saved, and a failed save is ignored. A
// folder that only accepts a launcher starts a copy there. Any other choice shows a warning and
// reopens the dialog.
while(dlg.ShowDialog()==DialogResult.OK){string chon=dlg.SelectedPath;if(ThuMucGame.LaGoc(chon)){try{Directory.CreateDirectory(Path.GetDirectoryName(savedRootFile)!);File.WriteAllText(savedRootFile,chon);}catch(Exception){}return chon;}if(ThuMucGame.TaiVaoDuoc(chon,null)){StartLauncherCopy(chon,exePath,options,launcherFile,bundle);return null;}MessageBox.Show(NgonNgu.Chu(@"Chi chap nhan mot tam cha truc tiep co Launcher.exe, file .game va GameLC hoac GameLC_LM."),@"Manh Bang",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
return null;}
/// <summary>
/// Kept arguments are forwarded, except those equal to Localization.Strings.hU() (ignoring case)
/// and the explicit root value. The copy runs with targetDir as its working directory.
/// </summary>
static bool StartLauncherCopy(string targetDir,string exePath,ThamSo options,string? fileName,string? bundle){try{var startInfo=new ProcessStartInfo(EnsureLauncherCopy(targetDir,exePath,fileName,bundle)){UseShellExecute=false,WorkingDirectory=targetDir};foreach(string arg in options.GiuLai)if(!string.Equals(arg,Localization.Strings.hU(),StringComparison.OrdinalIgnoreCase)&&!string.Equals(arg,options.Goc,StringComparison.Ordinal))startInfo.ArgumentList.Add(arg);Process.Start(startInfo);return true;}catch(Exception ex){MessageBox.Show(NgonNgu.Chu(@"Khong mo duoc tep {0}: ",@"GameStart.exe")+ErrorCodes.DescribeException(ex),@"Manh Bang",MessageBoxButtons.OK,MessageBoxIcon.Error);return false;}}
/// <summary>
/// Returns null on any exception, or when getauth.dll or its export is missing and either Internet
/// Explorer registry key is absent. Every other path returns a non-null string, either a fixed
/// message or the text read through the native call, and Main treats any non-null result as "do not
/// embed".
/// </summary>
internal static string? GetWebViewVersion(){try{IntPtr module=GetModuleHandle(@"getauth.dll");IntPtr proc,text,extra;string? version;if(module==IntPtr.Zero||GetProcAddress(module,@"GetAuthNodeVer3")==IntPtr.Zero){using var userKey=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer");using var machineKey=Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer");return userKey!=null&&machineKey!=null?@"Game yeu cau browser OCX/COM. Launcher chi dung WebView2, khong tu tai ActiveX.":null;}proc=GetProcAddress(module,@"GetAuthNodeVer3");if(proc==IntPtr.Zero)return @"Game yeu cau browser OCX/COM. Launcher chi dung WebView2, khong tu tai ActiveX.";Marshal.GetDelegateForFunctionPointer<NativeQueryDelegate>(proc)(out text,out extra);version=text==IntPtr.Zero?null:Marshal.PtrToStringAnsi(text);return string.IsNullOrWhiteSpace(version)?@"Game yeu cau browser OCX/COM. Launcher chi dung WebView2, khong tu tai ActiveX.":version;}catch(Exception){return null;}}
/// <summary>
/// Tries rundll32 with url.dll's FileProtocolHandler and the URL first, then shell execution. It
/// returns false only when both fail to start.
/// </summary>
static bool OpenExternal(Uri link){string url=link.AbsoluteUri;try{Process.Start(new ProcessStartInfo(@"rundll32.exe"){UseShellExecute=false,ArgumentList={@"url.dll,FileProtocolHandler",url}});return true;}catch(Exception){}try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});return true;}catch(Exception){return false;}}
/// <summary>
/// An exception from the WebView2 runtime query counts as "not available".
/// </summary>
static bool IsWebViewAvailable(){try{return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());}catch(Exception){return false;}}
private sealed class LaunchContext{public ThuMucGame GameFolder;public CuaSoChinh MainWindow;public string? WebViewVersion;
internal bool ShowWebPage(Uri link,string? title,bool modal)=>WebNhung.Open(MainWindow,MainWindow.GiaoDienHienTai,link,title,GameFolder.DuLieu,modal,null);
/// <summary>
/// When WebViewVersion is set and the link opens externally, nothing else happens. Otherwise an
/// informational dialog naming the link is shown. It always returns true.
/// </summary>
internal bool HandleNavigation(Uri link,string? title,bool modal){if(WebViewVersion!=null&&OpenExternal(link))return true;HopThoaiLC.Bao(MainWindow,MainWindow.GiaoDienHienTai,title??NgonNgu.Chu(@"Cua so gioi thieu"),NgonNgu.Chu(Localization.Strings.Mu(),NgonNgu.Chu(WebViewVersion!=null?@"Mo {0}. Neu nen ban ve, hay chuyen phong may chu tu VIE sang VIV trong setup.txt.":@"Trinh duyet nay khong du de mo {0}."),link));return true;}
internal bool ShowWebPageWithHandler(Uri link,string? title,GameSession session)=>WebNhung.Open(MainWindow,MainWindow.GiaoDienHienTai,link,title,GameFolder.DuLieu,true,session);}
/// <summary>
/// Matches the native export's cdecl signature with two pointer-sized out parameters.
/// GetWebViewVersion reads the first as an ANSI string.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void NativeQueryDelegate(out nint text,out nint extra);
}}
