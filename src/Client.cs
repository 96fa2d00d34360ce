/*
 * Keeps one TCP connection to a game server and speaks a binary protocol over it in which every
 * packet is one opcode byte, a four-byte little-endian body length, then the body. StartClient
 * connects asynchronously, and ConnectCallback starts the receive loop: Receive asks for the
 * five-byte header, ReceiveCallback and ReceiveBody collect the header and body, and handlePackage
 * decodes the packet and calls Receive again. Callbacks run on socket threads, so any work on
 * Unity objects is queued as a lambda on GameManager.instance.tasksList for the main thread. A
 * server switch sets reconnecting; changeServer or goBack then opens newClient, and
 * ConnectCallback swaps it in and queues a scene change.
 */
using System.Net;
using System.Net.Sockets;
using System;
using System.Threading;
using System.Text;
using UnityEngine;


public class Client {
    // Connection
    const int port = 3000;
    /// <summary>
    /// Socket used by every Send method and by Receive; ConnectCallback replaces it with newClient
    /// once a reconnect succeeds.
    /// </summary>
    Socket client;
    /// <summary>
    /// Socket opened by changeServer or goBack; it only becomes the active connection inside
    /// ConnectCallback.
    /// </summary>
    Socket newClient;
    /// <summary>
    /// Set by the constructor, so the most recently created Client is the one GameManager and Login
    /// reach.
    /// </summary>
    public static Client instance;
    // Client data
    public int ID;
    /// <summary>
    /// Filled from the int that follows the success byte in a LOGIN reply.
    /// </summary>
    public int role; // 0->aluno / 1->prof
    /// <summary>
    /// Address and port from the last CHANGE packet; changeServer connects to them.
    /// </summary>
    string newIp;
    int newPort;
    /// <summary>
    /// Sent as the final int of JOIN and DATA packets; GameManager.idReceived sets it to 0 before
    /// SendConfig.
    /// </summary>
    public int prefab = 0;
    /// <summary>
    /// Overwritten by SendLogin and sent as the name string in JOIN and DATA packets.
    /// </summary>
    public string name = "noname";

    // Management
    bool back = false;
    public bool board = false;
    /// <summary>
    /// While true, handlePackage stops re-arming Receive, and ConnectCallback treats a successful
    /// connect as a server swap.
    /// </summary>
    public bool reconnecting = false;
    /// <summary>
    /// Set true after a swap completes; changeServer, goBack and SendJoin reset it to false.
    /// </summary>
    public bool reconnected = false;

    // Protocol
    enum OpCodeReceive {
        /// <summary>
        /// A member's position is the opcode byte read from incoming packets, so LOGIN is 0 and
        /// ENDVOICE is 11; reordering members changes the protocol.
        /// </summary>
        LOGIN,
        ID,
        CONNECTION,
        MOVEMENT,
        CHANGE,
        MESSAGE,
        BOARD,
        SLIDE,
        SLIDEIDX,
        EMPTYSLIDE,
        VOICE,
        ENDVOICE
    }

    /// <summary>
    /// A member's position is the opcode byte written by WriteOpCode, so this order must stay in
    /// step with what the server expects.
    /// </summary>
    enum OpCodeSend {
        LOGIN, // send name/password
        DATA, // send info when joining (prefab, name)
        MOVING,
        LEAVING,
        MESSAGE,
        JOIN,
        BOARD,
        ASKBOARD,
        EXISTING,
        SLIDE,
        SLIDEIDX,
        EMPTYSLIDE,
        VOICE,
        ENDVOICE
    }

    // Threading
    ManualResetEvent connectDone = new ManualResetEvent(false);
    /// <summary>
    /// Set by both send callbacks once EndSend returns.
    /// </summary>
    ManualResetEvent sendDone = new ManualResetEvent(false);
    ManualResetEvent receiveDone = new ManualResetEvent(false);

    // Responses
    string response = String.Empty;

    /// <summary>
    /// GameManager.Start creates the Client, so this registers it for code that reaches it through
    /// Client.instance.
    /// </summary>
    public Client() {
        instance = this;
    }

    /// <summary>
    /// Only starts the connect; the result arrives later on a socket thread in ConnectCallback.
    /// </summary>
    public void StartClient() {
        // The server address comes from SERVER_IP
        try {
            // IPAddress.Parse accepts only a literal address, not a host name; a FormatException
            // is caught below and only logged, so no connect is attempted.
            IPAddress ipAddress = IPAddress.Parse(Environment.GetEnvironmentVariable("SERVER_IP") ?? "203.0.113.10");
            IPEndPoint remoteEP = new IPEndPoint(ipAddress,port);

            // The socket's address family follows the parsed address, so IPv4 and IPv6 addresses
            // both work.
            client = new Socket(ipAddress.AddressFamily,SocketType.Stream, ProtocolType.Tcp);
            Debug.Log("Trying to connect to a server...");
            client.BeginConnect(remoteEP,
                new AsyncCallback(ConnectCallback), client);

        } catch (Exception e) {
            Debug.Log(e.ToString());
        }
        
    }

    // Callbacks are on another thread

    // Connect to the server
    void ConnectCallback(IAsyncResult ar)  {
        // The local client below shadows the field; the field changes only at the swap.
        try {
            // Retrieve the socket from the state object. 
            Socket client = (Socket) ar.AsyncState;
        
            // Complete the connection.  
            client.EndConnect(ar);
        
            // Runs only if EndConnect did not throw, so at this point the connection is up.
            Debug.Log("Socket connected to "
                + client.RemoteEndPoint.ToString());

            // Signal that the connection has been made.  
            connectDone.Set();

            Debug.Log("Connected!");
            if (reconnecting) {
                // The LEAVING packet goes out over the old socket, because the field still points
                // at it here; SendCallbackChanging closes that socket after the send.
                SendChanging();
                // Must come after SendChanging and before Receive, so the old server gets the
                // leave notice and the new socket is the one that is read.
                this.client = this.newClient;

                // back is set only by goBack, so a swap started by a CHANGE packet enters the Aula
                // scene and a swap started by goBack returns to MainScene.
                if (!back) {
                    GameManager.instance.tasksList.Enqueue(() => GameManager.instance.enterAula());
                } else {
                    GameManager.instance.tasksList.Enqueue(() => GameManager.instance.backToMain());
                    back = false; // Back does not apply till it is set again
                } 
                // The swap is over, so clearing reconnecting lets handlePackage re-arm Receive on
                // the new connection again.
                this.reconnected = true;
                this.reconnecting = false;
            }
            // Receive reads the field, which after a swap is the new socket.
            Receive();

        } catch (Exception e) {
            Debug.Log("AQUÍ");
            // NotMainServer only acts while the Login scene is active; ShowTextError uses
            // MainSceneLoaded.instance.
            GameManager.instance.tasksList.Enqueue(() => GameManager.instance.NotMainServer());
            Debug.Log("error connecting to server");
            GameManager.instance.tasksList.Enqueue(() => MainSceneLoaded.instance.ShowTextError());
            Debug.Log(e.ToString());
            ((Socket) ar.AsyncState).Close();
            // Both flags are cleared, so a failed switch leaves no swap pending.
            reconnected = false;
            reconnecting = false;
            Receive();
        }
    }

    /// <summary>
    /// Completes a normal send; a failed send is only logged, and nothing is retried.
    /// </summary>
    void SendCallback(IAsyncResult ar) {
        try {
            // Retrieve the socket from the state object.
            Socket client = (Socket) ar.AsyncState;

            // Complete sending the data to the remote device.
            client.EndSend(ar);

            // Signal that all bytes have been sent.
            sendDone.Set();
        } catch (Exception e) {
            Debug.Log(e.ToString());
        }
    }
    /// <summary>
    /// Used only by SendChanging: after the LEAVING packet is flushed, it shuts down and closes the
    /// socket passed as state, which is the old connection, not the field that now holds newClient.
    /// </summary>
    void SendCallbackChanging(IAsyncResult ar) {
        try {
            // Retrieve the socket from the state object.
            Socket client = (Socket) ar.AsyncState;

            // Complete sending the data to the remote device.
            client.EndSend(ar);

            // Signal that all bytes have been sent.
            sendDone.Set();

            client.Shutdown(SocketShutdown.Both);      
            client.Close();
        } catch (Exception e) {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Body layout: receiver int, then the message as a four-byte length plus one byte per char.
    /// For "hi" to receiver 3 the packet is 15 bytes and its length field is 10.
    /// </summary>
    public void SendMessage(string data, int receiver) {
        // Package length: opCode + len + receiver + len(msg) + msg
        byte[] packet = new byte[4+1+4+4+data.Length];

        // opCode message -> opCode + len + receiver + len(msg)
        WriteOpCode(packet, (int)OpCodeSend.MESSAGE);
    
        // len of packet = opCode+len+num+len+msg -> opCode + len(packet) + packet
        writeInt(packet, 4+data.Length+4, 1);

        // num will be the receiver of the message
        writeInt(packet, receiver, 5);

        // msg is formed with string -> byte[]
        writeString(packet, data, 9);

        // Send the data through the socket.
        client.BeginSend(packet, 0, packet.Length, 0,
            new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Each call starts a fresh StateObject that asks for only the five header bytes at offset 0,
    /// so one packet's state never carries over to the next.
    /// </summary>
    public void Receive() {
        try {
            StateObject state = new StateObject();
            state.workSocket = client;
            // remainingToRead counts what is still missing and totalRead counts what has arrived,
            // so a header split across several reads is resumed at the right offset.
            state.remainingToRead = 1+4;
            state.totalRead = 0;

            client.BeginReceive(state.buffer, 0, 1+4, 0,
            new AsyncCallback(ReceiveCallback), state);
        } catch (Exception e) {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Handles the header stage. TCP may deliver fewer bytes than asked for, so the method keeps
    /// reading until all five header bytes are in the buffer.
    /// </summary>
    void ReceiveCallback(IAsyncResult ar) {
        try {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
           
            StateObject state = (StateObject) ar.AsyncState;
            Socket client = state.workSocket;
            // EndReceive returns 0 when the peer has closed the connection.
            int read = client.EndReceive(ar);

            if (read > 0) {
                state.remainingToRead -= read;
                state.totalRead += read;
                // Header complete: the same counters are reused for the body, with remainingToRead
                // set to the declared body length and totalRead set back to 0.
                if (state.remainingToRead == 0) {
                    state.remainingToRead = readInt(state.buffer, 1);
                    state.totalRead = 0;
                    // A packet with no body, such as EMPTYSLIDE or ENDVOICE, is handled at once
                    // with totalRead 0.
                    if (state.remainingToRead == 0) {
                        // No body
                        handlePackage(state.buffer, state.totalRead);
                    } else {
                        // Body
                        client.BeginReceive(state.buffer, 1+4, state.remainingToRead, 0,
                            new AsyncCallback(ReceiveBody), state);
                    }
                } else {
                    //Read header
                    client.BeginReceive(state.buffer, state.totalRead, state.remainingToRead, 0,
                    new AsyncCallback(ReceiveCallback), state);
                }
            } else {
                // Nothing re-arms a receive after this, so the read loop on this socket ends here.
                Debug.Log("Disconnected");
            }
    
        } catch (Exception e) {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Body stage. The body is written right after the header at offset 5, so handlePackage sees
    /// header and body together in one buffer.
    /// </summary>
    void ReceiveBody(IAsyncResult ar) {
        try {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            
            StateObject state = (StateObject) ar.AsyncState;
            // Reads the socket from the state, so each packet is finished on the socket where it
            // began.
            Socket client = state.workSocket;
            int read = client.EndReceive(ar);

            // Example: a 100-byte body arriving as 60 and then 40 bytes; the second read starts at
            // buffer index 65 and asks for 40 bytes.
            if (read > 0) {
                state.remainingToRead -= read;
                state.totalRead += read;
                if (state.remainingToRead == 0) {
                    // Here totalRead equals the body length, which the BOARD, SLIDE and VOICE
                    // cases use as their byte count.
                    handlePackage(state.buffer, state.totalRead);
                } else {
                    client.BeginReceive(state.buffer, state.totalRead+1+4, state.remainingToRead, 0,
                        new AsyncCallback(ReceiveBody), state);
                }
            } else {
                Debug.Log("Disconnected");
            }
    
        } catch (Exception e) {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Runs on a socket thread: it sets this object's fields directly but queues every call into
    /// GameManager or Aula. Each call has fresh locals, so each queued lambda keeps the values of
    /// its own packet.
    /// </summary>
    void handlePackage(byte[] buffer, int totalRead) {
        byte opCode = readByte(buffer, 0);
        switch ((OpCodeReceive)opCode) {
        // LOGIN body: one success byte, then the role int.
        case OpCodeReceive.LOGIN:
            int correct = readByte(buffer, 1+4);
            role = readInt(buffer, 1+4+1);
            GameManager.instance.tasksList.Enqueue(() => GameManager.instance.logCheck(correct));
            break;
        case OpCodeReceive.ID:
            int id = readInt(buffer, 1+4);
            this.ID = id;
            Debug.Log("Hello, you are id: " + ID + ". We can now start talking.");
            GameManager.instance.tasksList.Enqueue(() => GameManager.instance.idReceived());
            break;    
        // CONNECTION body: id int, then a flag byte; a join adds three floats at 10, 14 and 18, a
        // prefab int at 22 and a name string at 26.
        case OpCodeReceive.CONNECTION:
            id = readInt(buffer, 1+4); // 1 → opCode, 4 → len 
            byte connected = readByte(buffer, 1+4+4);
            if (connected == 0) {
                // It has left
                Debug.Log("Client["+id+"] has left");
                GameManager.instance.tasksList.Enqueue(() => GameManager.instance.removePlayer(id));
            } else  {
                // It has joined
                Debug.Log("Client["+id+"] has joined");
                // The offsets follow from 5 header bytes + 4 id bytes + 1 flag byte = 10.
                Vector3 position = new Vector3();
                position[0] = readFloat(buffer, 10);
                position[1] = readFloat(buffer, 14);
                position[2] = readFloat(buffer, 18);
                int prefab = readInt(buffer, 22);
                string name = readString(buffer, 26);
                GameManager.instance.tasksList.Enqueue(() => GameManager.instance.addPlayer(id, position, prefab, name));
            }
            break;
        // MOVEMENT body: id int followed by three position floats.
        case OpCodeReceive.MOVEMENT:
            id = readInt(buffer, 1+4);
            float x = readFloat(buffer, 1+4+4);
            float y = readFloat(buffer, 1+4+4+4);
            float z = readFloat(buffer, 1+4+4+4+4);
            string str = "(" + x + "," + y + "," + z + ")";
            Debug.Log("Client["+id+"] has moved to position: " + str);
            GameManager.instance.tasksList.Enqueue(() => GameManager.instance.getPlayer(id).moveTowards(
                new Vector3(x, y, z)
            ));
            break;
        // CHANGE body: address string, then port int. For an 8-character address the string fills
        // offsets 5 to 16 and the port is at 17. Setting reconnecting halts the read loop;
        // changeServer must be called to connect.
        case OpCodeReceive.CHANGE:
            newIp = readString(buffer, 1+4);
            newPort = readInt(buffer, 1+4+newIp.Length+4);
            Debug.Log("Changing to server: " + newIp + ":" + newPort);
            reconnecting = true;
            break;
        // MESSAGE body: sender int, then the message string.
        case OpCodeReceive.MESSAGE:
            int sender = readInt(buffer, 1 + 4);
            string message = readString(buffer, 1 + 4 + 4);
            Debug.Log("Client [" + sender + "] is saying: " + message);
            GameManager.instance.tasksList.Enqueue(() => Aula.instance.AddMessage(sender, message));
            break;
        // readBytes copies totalRead bytes starting at 5, which is exactly the body.
        case OpCodeReceive.BOARD:
            byte[] board = readBytes(buffer, 1+4, totalRead);
            GameManager.instance.tasksList.Enqueue(() => Aula.instance.UpdateBoard(board));
            break;
        case OpCodeReceive.SLIDE:
            byte[] slide = readBytes(buffer, 1+4, totalRead);
            GameManager.instance.tasksList.Enqueue(() => Aula.instance.addSlide(slide));
            break;
        case OpCodeReceive.SLIDEIDX:
            int slideIdx = readInt(buffer, 1+4);
            GameManager.instance.tasksList.Enqueue(() => Aula.instance.updateSlide(slideIdx));
            break;
        case OpCodeReceive.EMPTYSLIDE:
            GameManager.instance.tasksList.Enqueue(() => Aula.instance.emptySlides());
            break;
        // The body is packed floats, so a 4096-byte body gives 1024 samples.
        case OpCodeReceive.VOICE:
            byte[] rawSamples = readBytes(buffer, 1+4, totalRead);
            float[] sample = new float[rawSamples.Length / 4];
            for (int i = 0; i < rawSamples.Length; i += 4) {
                sample[i / 4] = readFloat(rawSamples, i);
            }
            GameManager.instance.tasksList.Enqueue(() => Aula.instance.addVoice(sample));
            break;
        // Queues null onto Aula.instance.audioList in place of a block of samples.
        case OpCodeReceive.ENDVOICE:
            GameManager.instance.tasksList.Enqueue(() => Aula.instance.audioList.Enqueue(null));
            break;
        }
        // Unknown opcodes fall through the switch and still re-arm Receive; during a server switch
        // the loop stops so the old socket is no longer read.
        if (!reconnecting) Receive();
    }

    // Functions to send (change/read)

    public void changeServer() {
        // Uses newIp and newPort from a previous CHANGE packet; if no CHANGE has arrived, newIp is
        // null and IPAddress.Parse throws.
        this.reconnected = false;

        // Makes the next addPlayer spawn its character with identity rotation.
        GameManager.instance.toAula=true;
        
        IPAddress ipAddress = IPAddress.Parse(this.newIp);
        IPEndPoint remoteEP = new IPEndPoint(ipAddress, this.newPort);

        // reconnecting is still true from the CHANGE packet, so ConnectCallback takes the swap
        // path.
        newClient = new Socket(ipAddress.AddressFamily,SocketType.Stream, ProtocolType.Tcp);
        Debug.Log("Trying to connect to a server...");
        newClient.BeginConnect(remoteEP,
            new AsyncCallback(ConnectCallback), newClient);
    }

    /// <summary>
    /// Sets reconnecting itself because no CHANGE packet started this switch; the old read loop
    /// stops after its next packet, and back makes ConnectCallback queue backToMain.
    /// </summary>
    public void goBack() {
        this.reconnected = false;
        this.reconnecting = true;
        this.back = true;

        IPAddress ipAddress = IPAddress.Parse(Environment.GetEnvironmentVariable("SERVER_IP") ?? "203.0.113.10");
        IPEndPoint remoteEP = new IPEndPoint(ipAddress,port);

        newClient = new Socket(ipAddress.AddressFamily,SocketType.Stream, ProtocolType.Tcp);
        Debug.Log("Trying to connect to a server...");
        newClient.BeginConnect(remoteEP,
            new AsyncCallback(ConnectCallback), newClient);
    }

    /// <summary>
    /// Only the low 8 bits of i are kept.
    /// </summary>
    public void WriteOpCode(byte[] packet, int i) {
        packet[0] = (byte)i;
    }

    /// <summary>
    /// Body layout: name string, then the 32-byte SHA-256 digest with no length prefix. For name
    /// "ana" the packet is 44 bytes and its length field is 39.
    /// </summary>
    public void SendLogin(string name, string password) {
        this.name = name;

        // opCode + len + name + len + password
        byte[] packet = new byte[1+4+name.Length+4+32];

        WriteOpCode(packet, (int)OpCodeSend.LOGIN);

        // len of packet = opCode+len+num+len+msg -> opCode + len(packet) + packet
        writeInt(packet,name.Length+4+32, 1);

        // name will be name
        writeString(packet, name, 1+4);

        //password will be hashed
        byte[] passwordByteData = new byte[password.Length+4];
        // writeString places a four-byte length first, so the hash below skips it and covers only
        // the password, one byte per char.
        writeString(passwordByteData, password, 0);

        // The using block disposes the SHA256 instance once the digest has been copied into the
        // packet.
        using(System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create()) {
            byte[] hashed = hash.ComputeHash(passwordByteData, 4, passwordByteData.Length-4);
            // Use hashed password
            writeBytes(packet, hashed, 1+4+name.Length+4);
        }

        // Send the data through the socket.
        client.BeginSend(packet, 0, packet.Length, 0,
            new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Also clears reconnected. Body: name string, then the prefab int.
    /// </summary>
    public void SendJoin() {
        this.reconnected = false;

        byte[] packet = new byte[1+4+name.Length+4+4];

        // len of packet = opCode+len+msgLen+msg+prefab -> opCode + len(packet) + packet
        WriteOpCode(packet, (int)OpCodeSend.JOIN);

        // Body length = 4-byte name length + name chars + 4-byte prefab.
        writeInt(packet,4+name.Length+4, 1);

        // msg is formed with string -> byte[]
        writeString(packet,name, 5);

        writeInt(packet, this.prefab, 1+4+4+name.Length);

        // Send the data through the socket.
        client.BeginSend(packet, 0, packet.Length, 0,
            new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Same body layout as SendJoin, but sent under the DATA opcode.
    /// </summary>
    public void SendConfig() {
        byte[] packet = new byte[1+4+name.Length+4+4];

        // len of packet = opCode+len+msgLen+msg+prefab -> opCode + len(packet) + packet
        WriteOpCode(packet, (int)OpCodeSend.DATA);

        writeInt(packet,4+name.Length+4, 1);

        // msg is formed with string -> byte[]
        writeString(packet,name, 1+4);

        // 1+4+name.Length+4 is the same offset SendJoin writes as 1+4+4+name.Length.
        writeInt(packet, this.prefab, 1+4+name.Length+4);

        // Send the data through the socket.
        client.BeginSend(packet, 0, packet.Length, 0,
            new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Body is exactly 12 bytes, three floats in x, y, z order.
    /// </summary>
    public void SendPosition(float x, float y, float z) {
        byte[] packet = new byte[1+4+12];

        WriteOpCode(packet, (int)OpCodeSend.MOVING);

        // len of packet = opCode+len+3*floats -> opCode + len(packet) + packet
        writeInt(packet,12, 1);

        writeFloat(packet, x, 1+4);
        writeFloat(packet, y, 1+4+4);
        writeFloat(packet, z, 1+4+4+4);

        // Send the data through the socket.
        client.BeginSend(packet, 0, packet.Length, 0,
            new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// One-byte body holding 0; GameManager.OnApplicationQuit calls this.
    /// </summary>
    public void SendLeaving() {
        byte[] packet = new byte[1+4+1];

        WriteOpCode(packet, (int)OpCodeSend.LEAVING);
        writeInt(packet,1, 1);

        packet[1+4] = 0;

        // Send the data through the socket.
        client.BeginSend(packet, 0, packet.Length, 0,
            new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Sends the same bytes as SendLeaving; the only difference is SendCallbackChanging, which
    /// closes the socket after the send.
    /// </summary>
    public void SendChanging() {
        byte[] packet = new byte[1+4+1];

        WriteOpCode(packet, (int)OpCodeSend.LEAVING);
        writeInt(packet,1, 1);

        packet[1+4] = 0;

        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallbackChanging), client);
    }

    /// <summary>
    /// Raw bytes follow the header directly, and the length field carries their count.
    /// </summary>
    public void SendBoard(byte[] board) {
        byte[] packet = new byte[1+4+board.Length];
        WriteOpCode(packet, (int)OpCodeSend.BOARD);
        writeInt(packet,board.Length, 1);
        writeBytes(packet, board, 1+4);

        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Same layout as SendBoard, sent under the SLIDE opcode.
    /// </summary>
    public void SendSlide(byte[] board) {
        byte[] packet = new byte[1+4+board.Length];
        WriteOpCode(packet, (int)OpCodeSend.SLIDE);
        writeInt(packet,board.Length, 1);
        writeBytes(packet, board, 1+4);

        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Header only, with a zero length field, so the receiver reads no body.
    /// </summary>
    public void emptySlides() {
        byte[] packet = new byte[1+4];
        WriteOpCode(packet, (int)OpCodeSend.EMPTYSLIDE);
        writeInt(packet,0, 1);
        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallback), client);
    }

    public void askBoard() {
        byte[] packet = new byte[1+4+0];
        WriteOpCode(packet, (int)OpCodeSend.ASKBOARD);
        writeInt(packet,0, 1);
        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// MainSceneLoaded.Start sends this.
    /// </summary>
    public void askExisting() {
        byte[] packet = new byte[1+4+0];
        WriteOpCode(packet, (int)OpCodeSend.EXISTING);
        writeInt(packet,0, 1);
        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Body is the single slide index int.
    /// </summary>
    public void UpdateSlide(int slideIndex) {
        byte[] packet = new byte[1+4+1*4];
        WriteOpCode(packet, (int)OpCodeSend.SLIDEIDX);
        writeInt(packet, 1*4, 1);

        // num will be the slide
        writeInt(packet, slideIndex, 1+4);

        // Send the data through the socket.
        client.BeginSend(packet, 0, packet.Length, 0,
            new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Each sample takes 4 bytes, so 1024 samples give a 4096-byte body and a 4101-byte packet.
    /// </summary>
    public void sendVoice(float[] samples) {
        byte[] rawSamples = new byte[samples.Length * 4];
        for (int i = 0; i < samples.Length;i++) {
            writeFloat(rawSamples, samples[i], i*4);
        }

        byte[] packet = new byte[1+4+rawSamples.Length];
        WriteOpCode(packet, (int)OpCodeSend.VOICE);
        writeInt(packet, rawSamples.Length, 1);
        writeBytes(packet, rawSamples, 1+4);
        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallback), client);
    }

    /// <summary>
    /// Header-only packet; its incoming counterpart is ENDVOICE in handlePackage.
    /// </summary>
    public void endVoice() {
        Debug.Log("SENDING NULL");
        byte[] packet = new byte[1+4];
        WriteOpCode(packet, (int)OpCodeSend.ENDVOICE);
        writeInt(packet, 0, 1);
        client.BeginSend(packet, 0, packet.Length, 0, new AsyncCallback(SendCallback), client);
    }

    // Converting ints to bytes
    void writeInt(byte[] buffer, int x, int pos){
        // Little-endian, lowest byte first: 300 (0x12C) is written as 2C 01 00 00. Negative values
        // keep their two's-complement bits.
        buffer[pos+0] = (byte) (x & 0xFF);
        buffer[pos+1] = (byte) ((x >> 8) & 0xFF);
        buffer[pos+2] = (byte) ((x >> 16) & 0xFF);
        buffer[pos+3] = (byte) ((x >> 24) & 0xFF);
    }

    /// <summary>
    /// BitConverter uses the machine's byte order, while writeInt always writes little-endian.
    /// </summary>
    void writeFloat(byte[] packet, float data, int pos) {
        byte[] floatBytes = BitConverter.GetBytes(data);
        packet[pos+0] = floatBytes[0];
        packet[pos+1] = floatBytes[1];
        packet[pos+2] = floatBytes[2];
        packet[pos+3] = floatBytes[3];
    }

    /// <summary>
    /// The caller must reserve 4 + data.Length bytes at pos; each char is cast to a byte, keeping
    /// only its low 8 bits.
    /// </summary>
    void writeString(byte[] byteData, String data, int pos) {
        writeInt(byteData, data.Length, pos);
        for(int i = 0; i<data.Length; i++){
            byteData[i+pos+4] = (byte) data[i];
        }
    }

    /// <summary>
    /// Copies all of data starting at pos; the target must have room for it.
    /// </summary>
    void writeBytes(byte[] packet, byte[] data, int pos) {
        for (int i = 0; i < data.Length; i++) {
            packet[i+pos] = data[i];
        }
    }

    /// <summary>
    /// Reverses writeInt; when the top byte's high bit is set, the &lt;&lt; 24 gives a negative
    /// result.
    /// </summary>
    int readInt(byte[] buffer, int pos){
        int num = (buffer[pos+0] & 0xFF);
        num |= ((buffer[pos+1] & 0xFF) << 8);
        num |= ((buffer[pos+2] & 0xFF) << 16);
        num |= ((buffer[pos+3] & 0xFF) << 24);
        return num;
    }

    float readFloat(byte[] buffer, int pos) {
        return BitConverter.ToSingle(buffer, pos);
    }

    /// <summary>
    /// Each byte becomes a char from 0 to 255, matching how writeString wrote it.
    /// </summary>
    string readString(byte[] buffer, int pos) {
        int len = readInt(buffer, pos);
        string data = "";
        for(int i = 0; i<len; i++){
            data += (char) buffer[i+pos+4];
        }
        return data;
    }

    byte readByte(byte[] buffer, int pos) {
        return buffer[pos];
    }

    /// <summary>
    /// The third argument is a byte count, not an end index: the result holds buffer[pos] up to
    /// buffer[pos+totalRead-1].
    /// </summary>
    byte[] readBytes(byte[] buffer, int pos, int totalRead) {
        byte[] read = new byte[totalRead]; 
        for (int i = 0; i < totalRead; i++) {
            read[i] = buffer[pos+i];
        }
        return read;
    }
}
