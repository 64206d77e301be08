/*
 * Names the three lengths a speed test can run for.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
namespace FennoRio.TcpTweaker;
public enum SpeedTestDuration { Quick, Standard, Thorough }
