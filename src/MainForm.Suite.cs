/*
 * Formats the most recent speed test result as a plain-text report, copies it to the clipboard and
 * confirms the copy in a message box owned by this form.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;

namespace FennoRio.TcpTweaker
{
    public sealed partial class MainForm
    {
        private void CopySpeedTestReportToClipboard()
        {
            // With no stored result the method returns quietly, so nothing is copied and no
            // message box appears.
            if (lastSpeedTestReport == null)
            {
                return;
            }

            // Every line below reads from this one local reference to the stored report.
            var report = lastSpeedTestReport;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== FennoRio.example — Windows Connection Performance Suite Speed Test Report ===");
            // The timestamp is taken from the local clock at copy time, not from when the test
            // ran.
            sb.AppendLine($"Date & Time:       {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Overall Rating:    {report.QualityRating}");
            sb.AppendLine($"Server / Edge:     {report.ServerName}");
            sb.AppendLine($"Client Public IP:  {report.ClientIp} ({report.ClientHttpVersion})");
            sb.AppendLine($"Active Adapter:    {report.ActiveAdapterName} ({report.AdapterSpeedMbps} Mbps link, MTU {report.AdapterMtu})");
            sb.AppendLine($"Download Speed:    {report.DownloadMbps:N2} Mbps (Peak: {report.PeakDownloadMbps:N2} Mbps)");
            sb.AppendLine($"Upload Speed:      {report.UploadMbps:N2} Mbps (Peak: {report.PeakUploadMbps:N2} Mbps)");
            sb.AppendLine($"Idle Latency:      {report.LatencyMs} ms (Min: {report.MinLatencyMs} ms, Max: {report.MaxLatencyMs} ms)");
            sb.AppendLine($"Jitter (RFC 3550): {report.JitterMs} ms");
            sb.AppendLine($"Packet Loss:       {report.PacketLossPercent:N1}%");
            sb.AppendLine($"Bufferbloat:       {report.BufferbloatGrade} (+{report.BufferbloatDeltaMs} ms worst delta)");
            sb.AppendLine($" - Download Bloat: +{report.DownloadBufferbloatDeltaMs} ms ({report.DownloadLoadedLatencyMs} ms loaded)");
            sb.AppendLine($" - Upload Bloat:   +{report.UploadBufferbloatDeltaMs} ms ({report.UploadLoadedLatencyMs} ms loaded)");
            // Byte counts are divided by 1,048,576 (1024 × 1024), so 52,428,800 bytes prints as
            // 50.0 MB, with one decimal place.
            sb.AppendLine($"Data Transferred:  {(report.TotalBytesDownloaded / 1048576.0):N1} MB down / {(report.TotalBytesUploaded / 1048576.0):N1} MB up in {report.Duration.TotalSeconds:N1}s");
            sb.AppendLine();
            sb.AppendLine("Quality Assessment:");
            sb.AppendLine(report.QualitySummary);
            sb.AppendLine();
            sb.AppendLine("Optimization Recommendations:");
            // Each recommendation becomes its own dash-prefixed line; an empty list leaves the
            // heading with nothing under it.
            foreach (var rec in report.TuningRecommendations)
            {
                sb.AppendLine($"- {rec}");
            }

            // The clipboard is set only on a single-threaded apartment thread such as the form's
            // UI thread, and the confirmation shows only after this call returns.
            Clipboard.SetText(sb.ToString());
            MessageBox.Show(this, "Speed test benchmark report copied to clipboard!", "Report Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
