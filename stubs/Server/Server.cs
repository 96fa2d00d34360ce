// Stand-in for the game's main and classroom servers: the main one on 127.0.0.1:3000, the classroom
// on 3001 (not started with --main-only). Users come from users.txt beside it: "name password role".
// It prints a line for each packet it handles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public class Member {
    public int ID;
    public Socket socket;
    public string name = "";
    public int prefab;
    public float x, y, z;
}

public class Room {
    public string name;
    public int port;
    public float[] spawn;
    public List<Member> members = new List<Member>();
    public byte[] board;
}

public class Server {
    // The MainScene's Cube_door, as the host example builds it.
    static readonly float doorX = 20f, doorZ = 30f;
    static readonly object sync = new object();
    static int lastID = 0;
    static string[][] users;
    // Client opcodes that are relayed to the others as is, with the opcode they arrive under.
    static readonly Dictionary<byte, byte> relayed = new Dictionary<byte, byte> { {9, 7}, {10, 8}, {11, 9}, {12, 10}, {13, 11} };
    static readonly string[] names = { "LOGIN", "DATA", "MOVING", "LEAVING", "MESSAGE", "JOIN", "BOARD", "ASKBOARD",
        "EXISTING", "SLIDE", "SLIDEIDX", "EMPTYSLIDE", "VOICE", "ENDVOICE" };

    public static void Main(string[] args) {
        users = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt"))
            .Select(l => l.Split(' ')).Where(u => u.Length == 3).ToArray();
        Listen(new Room { name = "main", port = 3000, spawn = new[] { 10f, 0f, 10f } });
        if (!args.Contains("--main-only"))
            Listen(new Room { name = "classroom", port = 3001, spawn = new[] { 0f, 0f, -5f } });
        Thread.Sleep(Timeout.Infinite);
    }

    static void Listen(Room room) {
        TcpListener listener = new TcpListener(IPAddress.Loopback, room.port);
        listener.Start();
        Console.WriteLine(room.name + " server on port " + room.port);
        new Thread(() => {
            while (true) {
                Socket socket = listener.AcceptSocket();
                new Thread(() => Serve(room, socket)).Start();
            }
        }).Start();
    }

    static void Serve(Room room, Socket socket) {
        Member m = new Member { socket = socket };
        lock (sync) {
            m.ID = ++lastID;
            Console.WriteLine(room.name + ": client " + m.ID + " connected");
            Send(m, 1, Int(m.ID));
        }
        try {
            while (true) {
                byte[] header = Read(socket, 5);
                byte[] body = Read(socket, BitConverter.ToInt32(header, 1));
                lock (sync) {
                    Console.WriteLine(room.name + ": " + (header[0] < names.Length ? names[header[0]] : "opcode " + header[0]) + " from " + m.ID);
                    Handle(room, m, header[0], body);
                }
            }
        } catch (Exception) {
            lock (sync) Leave(room, m);
        }
    }

    static byte[] Read(Socket socket, int length) {
        byte[] data = new byte[length];
        for (int read = 0; read < length; ) {
            int n = socket.Receive(data, read, length - read, SocketFlags.None);
            if (n == 0) throw new IOException("closed");
            read += n;
        }
        return data;
    }

    static void Handle(Room room, Member m, byte op, byte[] body) {
        List<Member> others = room.members.Where(o => o != m).ToList();
        bool member = room.members.Contains(m);
        switch (op) {
        case 0:
            string name = Str(body, 0);
            string hash = Convert.ToBase64String(body, 4 + name.Length, 32);
            string[] user = users.FirstOrDefault(u => u[0] == name && Convert.ToBase64String(
                SHA256.Create().ComputeHash(u[1].Select(c => (byte)c).ToArray())) == hash);
            Console.WriteLine(room.name + ": login " + name + (user != null ? " ok" : " refused"));
            Send(m, 0, new[] { (byte)(user != null ? 1 : 0) }, Int(user != null ? int.Parse(user[2]) : 0));
            break;
        case 1:
        case 5:
            if (member) break;
            m.name = Str(body, 0);
            m.prefab = BitConverter.ToInt32(body, 4 + m.name.Length);
            m.x = room.spawn[0]; m.y = room.spawn[1]; m.z = room.spawn[2];
            room.members.Add(m);
            foreach (Member o in others) Send(o, 2, Connection(m));
            if (op == 5) foreach (Member o in room.members) Send(m, 2, Connection(o));
            break;
        case 2:
            m.x = BitConverter.ToSingle(body, 0); m.y = BitConverter.ToSingle(body, 4); m.z = BitConverter.ToSingle(body, 8);
            foreach (Member o in room.members) Send(o, 3, Int(m.ID), body);
            if (room.port == 3000 && Math.Sqrt((m.x - doorX) * (m.x - doorX) + (m.z - doorZ) * (m.z - doorZ)) <= 1.5)
                Send(m, 4, Str("127.0.0.1"), Int(3001));
            break;
        case 3:
            Leave(room, m);
            break;
        case 4:
            int receiver = BitConverter.ToInt32(body, 0);
            foreach (Member o in room.members.Where(o => receiver == -1 || o.ID == receiver || o == m))
                Send(o, 5, Int(m.ID), body.Skip(4).ToArray());
            break;
        case 6:
            room.board = body;
            foreach (Member o in others) Send(o, 6, body);
            break;
        case 7:
            if (room.board != null) Send(m, 6, room.board);
            break;
        case 8:
            if (member) foreach (Member o in room.members) Send(m, 2, Connection(o));
            break;
        default:
            if (relayed.ContainsKey(op)) foreach (Member o in others) Send(o, relayed[op], body);
            break;
        }
    }

    // The others get its CONNECTION (left), once.
    static void Leave(Room room, Member m) {
        if (!room.members.Remove(m)) return;
        Console.WriteLine(room.name + ": " + m.name + " (" + m.ID + ") left");
        foreach (Member o in room.members) Send(o, 2, Int(m.ID), new byte[] { 0 });
    }

    static byte[] Connection(Member m) {
        return Int(m.ID).Concat(new byte[] { 1 }).Concat(BitConverter.GetBytes(m.x)).Concat(BitConverter.GetBytes(m.y))
            .Concat(BitConverter.GetBytes(m.z)).Concat(Int(m.prefab)).Concat(Str(m.name)).ToArray();
    }

    static void Send(Member to, byte op, params byte[][] parts) {
        byte[] body = parts.SelectMany(p => p).ToArray();
        try {
            to.socket.Send(new[] { op }.Concat(Int(body.Length)).Concat(body).ToArray());
        } catch (Exception) {
        }
    }

    static byte[] Int(int value) {
        return BitConverter.GetBytes(value);
    }

    static byte[] Str(string s) {
        return Int(s.Length).Concat(s.Select(c => (byte)c)).ToArray();
    }

    static string Str(byte[] data, int pos) {
        return new string(data.Skip(pos + 4).Take(BitConverter.ToInt32(data, pos)).Select(b => (char)b).ToArray());
    }
}
