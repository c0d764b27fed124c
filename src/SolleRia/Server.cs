/*
 * JSON shapes for the server list: a group name with its servers, each giving a name, IP, port, a
 * number and a serverlist line.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleRia
{
    public sealed class Server
    {
        [JsonPropertyName("ten")] public string Ten { get; set; }
        [JsonPropertyName("ip")] public string Ip { get; set; }
        [JsonPropertyName("cong")] public int Cong { get; set; }
        [JsonPropertyName("so")] public int So { get; set; }
        [JsonPropertyName("dong_serverlist")] public string DongServerlist { get; set; }
    }

    public sealed class PhanMayChu
    {
        [JsonPropertyName("nhom")] public string Nhom { get; set; }
        /// <summary>
        /// Starts empty, so an absent danh_sach gives no servers rather than null.
        /// </summary>
        [JsonPropertyName("danh_sach")] public List<Server> DanhSach { get; set; } = new List<Server>();
    }
}
