/*
 * Shared helpers for the launcher tests: a unique scratch folder seeded with the sample ini, a
 * free loopback port for the in-process update server, a poll that waits for an Updater to finish,
 * and reflection access to non-public members.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using MineFen;
using Xunit;

// Window tests and the in-process update server share one process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>A fresh folder holding a copy of the sample game_client.ini.</summary>
    internal static class Temp
    {
        public static string Folder()
        {
            // The GUID in "N" form keeps each call's folder distinct from every other one.
            string dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game_client.ini"), Path.Combine(dir, "game_client.ini"));
            return dir;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Binding port 0 lets the OS pick a free port, which is read back before the listener
            // is released for the test server.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitDone(Updater updater)
        {
            // Polls at most 300 times 50 ms, about 15 seconds, before the assertion fails.
            for (int i = 0; i < 300 && updater.Progress < 100; i++) Thread.Sleep(50);
            Assert.Equal(100, updater.Progress);
        }

        public static object Call(object target, string method, params object[] args)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                // Using DeclaredOnly at each level of the walk finds private methods of base
                // classes, which one GetMethod on the derived type would miss.
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (m != null) return m.Invoke(target, args);
            }
            throw new MissingMethodException(method);
        }

        public static FieldInfo Field(string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }
    }
}
