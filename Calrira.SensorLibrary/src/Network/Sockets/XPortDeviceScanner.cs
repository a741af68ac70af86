/*
 * Sends a four-byte discovery datagram to Target, then passes each reply's sender address and
 * payload to the base class's HandleResponse. Replies are read one at a time until a receive
 * throws, usually from the timeout, and that exception ends the loop silently.
 */
using Calrira.SensorLibrary;
using Calrira.SensorLibrary.Network;
using Calrira.SensorLibrary.Network.Sockets;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Calrira.Utilities;
using System.Linq;

namespace Calrira.SensorLibrary.Network.Sockets {
  // this class handles detecting XPort modules on the local subnet using UDP broadcasting
  public sealed class XPortDeviceScanner : XPortDeviceScannerBase {
    // where the discovery datagram goes; runs and tests on one machine point it at 127.0.0.1
    public static IPEndPoint Target { get; set; } = new IPEndPoint(IPAddress.Broadcast, xportPortNumber);

    public XPortDeviceScanner(ILogHandler logHandler, HTTPSensorStreamFactory httpFactory, BPMESocketStreamFactory bpmeFactory) : base(logHandler, httpFactory, bpmeFactory) {
    }

    public override async Task Scan() {
      //begin a udp broadcast session

      using UdpClient udp = new UdpClient();
      // Port 0 lets the system pick a free local port, so replies return to this socket.
      udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

      await Task.Run(() => udp.Send(new byte[] { 0x00, 0x00, 0x00, 0xE5}, 4, Target));
      // Set in milliseconds; once it passes with no datagram, Receive throws and the loop ends.
      udp.Client.ReceiveTimeout = responseTimeout;
      try {
        while(true) {
          IPEndPoint endpoint = null;
          byte[] buff = null;
          // Receive blocks, so it runs on a pool thread.
          await Task.Run(() => {
            IPEndPoint temp = new IPEndPoint(IPAddress.Any, 0);
            buff = udp.Receive(ref temp);
            endpoint = temp;
            return;
          });
          await base.HandleResponse(endpoint.Address.ToString(), buff, buff.Length);
        }
      } catch(Exception) { }

      // A second loop reads the same socket with the same timeout and silent exit.
      await Task.Run(async () => {
        try {
          while(true) {
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
            byte[] buffer = udp.Receive(ref endpoint);
            await base.HandleResponse(endpoint.Address.ToString(), buffer, buffer.Length);
          }
        } catch(Exception) { }
      });
    }
  }
}
