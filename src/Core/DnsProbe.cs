/*
 * Builds single-question A-record DNS queries, checks replies against them, and times round trips
 * through a local UDP port. Measure sends four queries to a loopback port, which Config in
 * NodeConfig can forward through the proxy to the resolver Resolver picks. It drops the first
 * timing and returns the median of the other three. China drives both the resolver address and the
 * query name.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EVRALIX.Core;

public static class DnsProbe
{
    public static bool China(Node node) =>
        NodeLabel.Region(node.Host, node.Name) == "cn";

    public static string Resolver(Node node) => China(node) ? "223.5.5.5" : "8.8.8.8";

    public static byte[] Query(ushort id, string name)
    {
        using var stream = new MemoryStream();
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, id);
        header[2] = 0x01; // RD
        header[5] = 0x01; // QDCOUNT=1
        stream.Write(header);
        // Each dot-separated label gets a length-prefix byte. An empty label from a leading,
        // trailing or doubled dot throws, as does a label over 63 bytes.
        foreach (var label in name.Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            if (bytes.Length is < 1 or > 63) throw new ArgumentException("Invalid DNS name");
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes);
        }
        // The leading zero ends the name; the next four bytes are QTYPE 1 and QCLASS 1,
        // big-endian.
        stream.Write(new byte[] { 0, 0, 0x01, 0, 0x01 }); // QTYPE=A, QCLASS=IN
        return stream.ToArray();
    }

    public static bool Valid(byte[] query, byte[] response)
    {
        if (response.Length < query.Length) return false;
        var flags = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2));
        // Mask 0x7A0F covers opcode (0x7800), TC (0x0200) and RCODE (0x000F). The earlier length
        // check keeps the question-section slice in range, and that section must match the query
        // byte for byte.
        return response[0] == query[0] && response[1] == query[1] &&
               (flags & 0x8000) != 0 && (flags & 0x7A0F) == 0 && // QR=1, OPCODE/TC/RCODE=0
               BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(4)) == 1 &&
               BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(6)) > 0 &&
               response.AsSpan(12, query.Length - 12).SequenceEqual(query.AsSpan(12));
    }

    public static async Task<double> Measure(int port, Node node)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Connect(IPAddress.Loopback, port);
        var samples = new List<double>();
        for (var sample = 0; sample < 4; sample++)
        {
            // A fresh random ID per sample lets Valid reject late replies to an earlier sample.
            var query = Query((ushort)RandomNumberGenerator.GetInt32(65536), China(node) ? "www.baidu.com" : "www.google.com");
            UdpReceiveResult result;
            // One five-second budget covers the send and every receive in the loop.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var timer = Stopwatch.StartNew();
            await udp.SendAsync(query, timeout.Token);
            var received = 0;
            try
            {
                do
                {
                    result = await udp.ReceiveAsync(timeout.Token);
                    received++;
                }
                while (!Valid(query, result.Buffer));
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException($"DNS 第 {sample + 1} 次查询超时（收到 {received} 个响应）。");
            }
            if (sample > 0) samples.Add(timer.Elapsed.TotalMilliseconds); // 第一次包含 DoH 引导和首次解析。
        }
        samples.Sort();
        // Three samples survive, and index 3/2=1 picks the middle one. For example, 30, 12 and 18
        // sort to 12, 18, 30 and give 18.
        return samples[samples.Count / 2];
    }
}
