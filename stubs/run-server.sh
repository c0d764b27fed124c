#!/usr/bin/env bash
# Builds and starts the stand-in for the game's servers (development and tests only) on 127.0.0.1.
#   stubs/run-server.sh --port 5443 --publish DIR [--settings FILE] [--Name value ...]
# Settings (appsettings.json, a --settings JSON file, or --Name value; --port 0 picks a free port,
# printed as "listening https://127.0.0.1:N"):
#   Publish      published game folder; numbered subfolders 1, 2, ... are versions, else the folder is version Ban
#   Cache        gzip cache folder (default <tmp>/standin-gz);  HieuLucGio  signed manifest lifetime, hours (24)
#   DongCo / GiaoDien {ThuMuc, PhienBan}  launcher self-update groups;  BanBatBuoc  mandatory version
#   TenBan / GhiChu {"<version>": text}   names and notes;  TrangThai {may_chu, thong_bao, thong_bao_nn}
#   MayChu {nhom, danh_sach: [{ten, ip, cong, so, dong_serverlist}]}  game server list in the manifest
#   TaiKhoan {"<name>": {MatKhau, NhanVat: [{id, ten, cap, nghe}]}}   MaQua {"<code>": [{id, ten, so_luong}]}
#   NapMo (true), AnhNen (image file), AnhNenGiay (300), ThongBaoTep (html file), NhipGiay (feed keep-alive, 15)
#   ThongBaoCam  when set, machine info forbids updates with this notice
#   TinGm [{tieu_de, noi_dung, mau, url}]  GM news (the feed shows them in this order)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/Server" -c Release -v q -nologo >&2
exec dotnet "$here/Server/bin/Release/net10.0/StandInServer.dll" "$@"
