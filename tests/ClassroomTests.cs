// What a person does in the classroom client, each run through the servers stand-in and host example processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Running
{
    public Process process;
    public List<string> output = new List<string>();

    public Running(string program, string arguments)
    {
        // The program path is resolved against the test assembly's directory and quoted, so a
        // directory with spaces still reaches mono as one argument.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Each child process gets SERVER_IP set to the loopback address.
        info.EnvironmentVariables["SERVER_IP"] = "127.0.0.1";
        process = Process.Start(info);
        // Output lines arrive on a reader thread while tests read the same list, so every access
        // locks it; a null Data marks end of stream and is dropped.
        process.OutputDataReceived += (sender, line) => { lock (output) if (line.Data != null) output.Add(line.Data); };
        // Standard error is read and thrown away so its pipe never fills up and blocks the child.
        process.ErrorDataReceived += (sender, line) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public void Send(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        // Flush pushes the commands to the child at once instead of leaving them in the writer's
        // buffer.
        process.StandardInput.Flush();
    }

    public string[] Lines(string text)
    {
        // ToArray copies the matches while the lock is held, so the caller gets a snapshot that
        // later output cannot change.
        lock (output) return output.Where(l => l.Contains(text)).ToArray();
    }

    // Waits for a line that holds the text.
    public void Expect(string text)
    {
        // Polls up to 200 times at 100 ms, about 20 seconds, and then lets the assertion fail with
        // whatever matched.
        for (int i = 0; i < 200 && Lines(text).Length == 0; i++) Thread.Sleep(100);
        Assert.Contains(text, string.Join("\n", Lines(text)));
    }

    // What the screen shows now.
    public string Show()
    {
        int start;
        // The count taken before sending "show" makes the search below skip every earlier dump, so
        // only the answer to this request is returned.
        lock (output) start = output.Count;
        Send("show");
        for (int i = 0; i < 200; i++) {
            lock (output) {
                int top = output.FindIndex(start, l => l.StartsWith("scene "));
                int end = top < 0 ? -1 : output.FindIndex(top, l => l == "");
                // end > 0 also rejects -1, so a dump whose closing blank has not arrived yet is
                // retried on the next poll.
                if (end > 0) return string.Join("\n", output.Skip(top).Take(end - top));
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("no show");
    }

    // Shows until the screen holds the text, or the text is gone.
    public string Until(string text, bool shown = true)
    {
        string screen = Show();
        // Asks for up to 41 screens in all, and each Show can itself wait up to 20 seconds.
        for (int i = 0; i < 40 && screen.Contains(text) != shown; i++) screen = Show();
        Assert.True(screen.Contains(text) == shown, (shown ? "missing " : "still there ") + text + " in\n" + screen);
        return screen;
    }
}

public class ClassroomTests : IDisposable
{
    /// <summary>
    /// Every process a test starts is kept here so Dispose can kill whatever is still running.
    /// </summary>
    List<Running> started = new List<Running>();

    Running Start(string program, string arguments = "")
    {
        Running running = new Running(program, arguments);
        started.Add(running);
        return running;
    }

    Running Server(string arguments = "")
    {
        Running server = Start("Server.exe", arguments);
        // Returns only after the server prints its ready line, so clients started later find it
        // listening.
        server.Expect("main server on port 3000");
        return server;
    }

    Running LogIn(string name, string password, int avatar = 0)
    {
        Running host = Start("Host.exe");
        // Types the name and password and submits; the host must then reach the character choice
        // scene before the avatar is picked.
        host.Send("type inputName " + name, "key Tab", "type inputPassword " + password, "key Return");
        host.Until("scene ChooseCharacter");
        // The avatar index is the number of RightArrow presses, so avatar 2 sends two before
        // Return confirms.
        for (int i = 0; i < avatar; i++) host.Send("key RightArrow");
        host.Send("key Return");
        // Returns only once the host shows its own avatar in the world.
        host.Until("avatar of " + name);
        return host;
    }

    // Walks onto the hall's door into the classroom.
    static void EnterClassroom(Running host)
    {
        host.Send("click 20 30");
        host.Until("scene Aula");
    }

    // A teacher and a student in the classroom, each with the board open.
    Running[] Classroom()
    {
        // The teacher logs in first; waiting until the teacher sees the student makes sure both
        // are in the classroom before the board is opened.
        Running teacher = LogIn("alice", "secret1"), student = LogIn("bob", "secret2");
        EnterClassroom(teacher);
        EnterClassroom(student);
        teacher.Until("avatar of bob");
        foreach (Running host in new[] { teacher, student }) {
            // The click at (0, 9) opens the board, and each host must show imgBoard before the
            // next one goes on.
            host.Send("click 0 9");
            host.Until("imgBoard");
        }
        return new[] { teacher, student };
    }

    public void Dispose()
    {
        // A process may already have ended, for example after its input was closed, and Kill would
        // throw on it, so those are skipped.
        foreach (Running running in started)
            if (!running.process.HasExited) running.process.Kill();
    }

    [Fact]
    public void StartWithoutServerShowsConnectionError()
    {
        // No server is started here, so the host has to show the connection error and not the
        // default connection text.
        string screen = Start("Host.exe").Until("errorCon");
        Assert.DoesNotContain("defaultCon", screen);
    }

    [Fact]
    public void WrongPasswordClearsFieldsAndRightOneChoosesCharacter()
    {
        Server();
        Running host = Start("Host.exe");
        // Checking first that the message is absent proves it is the wrong password that brings it
        // up later.
        Assert.DoesNotContain("Wrong name or password", host.Show());
        host.Send("type inputName alice", "key Tab", "type inputPassword wrong", "key Return");
        string screen = host.Until("Wrong name or password");
        // After a rejected login both input fields are emptied.
        Assert.Contains("inputName at (0.00, 0.00, 0.00), field \"\"", screen);
        Assert.Contains("inputPassword at (0.00, 0.00, 0.00), field \"\"", screen);
        // The second attempt submits with the login button instead of Return, and no Tab is sent
        // between the fields.
        host.Send("type inputName alice", "type inputPassword secret1", "press login");
        host.Until("scene ChooseCharacter");
    }

    [Fact]
    public void AvatarsWrapBothWaysAndSelectOpensMainScene()
    {
        Server();
        Running host = Start("Host.exe");
        host.Send("type inputName bob", "type inputPassword secret2", "key Return");
        host.Until("Avatar0 at (0.00, 0.00, 0.00)");
        // Three RightArrow presses come back to Avatar0, so the choice wraps forward; "previous"
        // then wraps back to Avatar2.
        host.Send("key RightArrow", "key RightArrow", "key RightArrow");
        host.Until("Avatar0 at (0.00, 0.00, 0.00)");
        host.Send("press previous");
        Assert.Contains("Avatar2 at (0.00, 0.00, 0.00)", host.Until("Avatar0 at (100.00"));
        host.Send("key Return");
        string screen = host.Until("Avatar2(Clone) at (10.00, 0.00, 10.00), avatar of bob");
        // The camera sits 3 above and 4 behind the spawned avatar at (10, 0, 10).
        Assert.Contains("Camera at (10.00, 3.00, 6.00), camera behind Avatar2(Clone)", screen);
    }

    [Fact]
    public void OthersAppearAndLeave()
    {
        Server();
        // The second user picks avatar 1, so the others see its clone as Avatar1(Clone).
        Running alice = LogIn("alice", "secret1"), bob = LogIn("bob", "secret2", 1);
        Assert.Contains("Avatar1(Clone) at (10.00, 0.00, 10.00), avatar of bob", alice.Until("avatar of bob"));
        Assert.Contains("Avatar0(Clone) at (10.00, 0.00, 10.00), avatar of alice", bob.Show());
        Running carol = LogIn("carol", "secret3", 2);
        Assert.Contains("avatar of alice", carol.Until("avatar of bob"));
        alice.Until("avatar of carol");
        bob.Until("avatar of carol");
        // Closing the third host's input is how it leaves here; both remaining hosts must then
        // lose its avatar.
        carol.process.StandardInput.Close();
        alice.Until("avatar of carol", false);
        bob.Until("avatar of carol", false);
    }

    [Fact]
    public void WalkHidesOneWallAndClicksThroughIt()
    {
        Server();
        Running alice = LogIn("alice", "secret1"), bob = LogIn("bob", "secret2");
        alice.Send("click 10 18");
        // A click moves the avatar to the clicked ground point, and the other host sees the same
        // position.
        bob.Until("Avatar0(Clone) at (10.00, 0.00, 18.00)");
        alice.Until("Avatar0(Clone) at (10.00, 0.00, 18.00)");
        alice.Until("wall_1 at (10.00, 1.50, 15.00), hidden");
        alice.Send("click 30 18");
        string screen = alice.Until("wall_2 at (30.00, 1.50, 15.00), hidden");
        // The newline right after wall_1's position shows it has no ", hidden" suffix any more, so
        // only one wall is hidden at a time.
        Assert.Contains("wall_1 at (10.00, 1.50, 15.00)\n", screen);
        // Clicking at z 15, the line of the hidden wall, still moves the avatar there, so the
        // hidden wall does not stop the click.
        alice.Send("click 30 15");
        bob.Until("Avatar0(Clone) at (30.00, 0.00, 15.00)");
    }

    [Fact]
    public void DoorMovesToClassroomAndOthersSeeItLeave()
    {
        Server();
        Running alice = LogIn("alice", "secret1"), bob = LogIn("bob", "secret2");
        alice.Until("avatar of bob");
        EnterClassroom(alice);
        // Inside the classroom the avatar spawns at (0, 0, -5), and the host left in the hall
        // stops showing it.
        Assert.Contains("Avatar0(Clone) at (0.00, 0.00, -5.00), avatar of alice", alice.Until("avatar of alice"));
        bob.Until("avatar of alice", false);
        EnterClassroom(bob);
        alice.Until("avatar of bob");
    }

    [Fact]
    public void UnreachableClassroomShowsFloatingErrorAndStays()
    {
        // With --main-only the classroom cannot be reached; the test waits for the server's MOVING
        // line before looking for the error.
        Running server = Server("--main-only");
        Running alice = LogIn("alice", "secret1");
        alice.Send("click 20 30");
        server.Expect("MOVING");
        string screen = alice.Until("FloatingText(Clone)");
        Assert.Contains("Can't reach the classroom", screen);
        // After the half-second wait the floating text is gone, the host is still in the hall
        // short of the door point (20, 30), and clicks still move it.
        alice.Send("wait 0.5");
        screen = alice.Until("FloatingText(Clone)", false);
        Assert.Contains("scene MainScene", screen);
        Assert.Contains("Avatar0(Clone) at (19.78, 0.00, 29.55)", screen);
        alice.Send("click 15 25");
        alice.Until("Avatar0(Clone) at (15.00, 0.00, 25.00)");
    }

    [Fact]
    public void ExitAndBooleDoorLeadBackToHall()
    {
        Server();
        Running alice = LogIn("alice", "secret1"), bob = LogIn("bob", "secret2");
        EnterClassroom(alice);
        alice.Send("click 6 1");
        alice.Until("scene MainScene");
        alice.Until("avatar of bob");
        string screen = alice.Show();
        // After coming back from the classroom, each user must appear exactly once, with no
        // leftover copy.
        Assert.Single(screen.Split('\n'), l => l.Contains("avatar of alice"));
        Assert.Single(screen.Split('\n'), l => l.Contains("avatar of bob"));
        bob.Until("avatar of alice");
        EnterClassroom(alice);
        // A second way out: the click at (-9, -9) and then the one at (0, 0) also lead back to the
        // hall.
        alice.Send("click -9 -9", "click 0 0");
        alice.Until("scene MainScene");
        Assert.Contains("avatar of bob", alice.Until("avatar of alice"));
    }

    [Fact]
    public void BoardOpensWithKeptBoardAndCloses()
    {
        Server();
        Running[] hosts = Classroom();
        hosts[0].Send("click 100 100", "click 900 900");
        hosts[1].Until("dark pixels 0", false);
        hosts[1].Send("key Escape");
        hosts[1].Until("imgBoard", false);
        // A user who opens the board only after the drawing was made still sees it, so the board's
        // content is kept.
        Running carol = LogIn("carol", "secret3");
        EnterClassroom(carol);
        carol.Send("click 0 9");
        Assert.Contains("dark pixels 25", carol.Until("imgBoard"));
        carol.Send("press close");
        carol.Until("imgBoard", false);
    }

    [Fact]
    public void ChatReachesEveryoneWithBoardOpenAndEmptyIsNotSent()
    {
        Running server = Server();
        Running[] hosts = Classroom();
        hosts[1].Send("type inputMessage hello", "key Return");
        hosts[0].Until("text \"bob: hello\"");
        hosts[1].Until("text \"bob: hello\"");
        // Return on the empty field comes first; the server logging exactly two MESSAGE lines
        // shows the empty one was never sent.
        hosts[0].Send("key Return", "type inputMessage hi", "key Return");
        hosts[1].Until("text \"alice: hi\"");
        Assert.Equal(2, server.Lines("MESSAGE").Length);
    }

    [Fact]
    public void TeacherDrawsForAllAndStudentSendsNothing()
    {
        Running server = Server();
        Running[] hosts = Classroom();
        string student = hosts[1].Show();
        // Only the teacher's screen has the upload, delete, settings and voice buttons.
        foreach (string button in new[] { "upload", "delete", "showSettings", "voiceOff" }) {
            Assert.Contains(button + " at", hosts[0].Show());
            Assert.DoesNotContain(button + " at", student);
        }
        hosts[0].Send("click 100 100");
        hosts[1].Until("image 400x300, dark pixels 25");
        // The student clicks and waits 2 seconds; the Show call makes sure the wait has run before
        // the server log is checked for no BOARD line.
        hosts[1].Send("click 200 200", "wait 2");
        hosts[1].Show();
        Assert.Empty(server.Lines(": BOARD from 4"));
        hosts[0].Send("press delete");
        hosts[1].Until("image 400x300, dark pixels 0");
        hosts[0].Send("press showSettings");
        hosts[0].Until("brushSettings");
        hosts[0].Send("press hideSettings");
        Assert.Contains("showSettings at", hosts[0].Until("brushSettings", false));
    }

    [Fact]
    public void SlidesKeepTheirShapeAndTheStudentFollows()
    {
        Running server = Server();
        Running[] hosts = Classroom();
        // An 800x400 image shown at 560x280 keeps its 2:1 shape, and a 300x900 one scaled to a
        // height of 560 gives 186.67, shown as 186.
        string wide = Path.GetTempFileName(), tall = Path.GetTempFileName();
        File.WriteAllBytes(wide, ImageConversion.EncodeToPNG(new Texture2D(800, 400)));
        File.WriteAllBytes(tall, ImageConversion.EncodeToPNG(new Texture2D(300, 900)));
        // The line after "press upload" gives the file paths, separated by commas.
        hosts[0].Send("press upload", wide + "," + tall);
        string screen = hosts[0].Until("slide at (500.00, 0.00, 0.00), image 560x280");
        Assert.Contains("next at", screen);
        Assert.DoesNotContain("previous at", screen);
        hosts[1].Until("image 560x280");
        hosts[0].Send("press next");
        screen = hosts[0].Until("image 186x560");
        Assert.Contains("previous at", screen);
        Assert.DoesNotContain("next at", screen);
        hosts[1].Until("image 186x560");
        hosts[0].Send("press previous");
        hosts[1].Until("image 560x280");
        // An empty answer makes the server log one EMPTYSLIDE, and the earlier slides stay, since
        // "next" still reaches the tall one.
        hosts[0].Send("press upload", "");
        hosts[0].Show();
        Assert.Single(server.Lines("EMPTYSLIDE"));
        hosts[0].Send("press next");
        hosts[1].Until("image 186x560");
    }

    [Fact]
    public void VoicePlaysEveryChunkInTurnThenStops()
    {
        Running server = Server();
        Running[] hosts = Classroom();
        // The teacher's voice runs between the two presses for about three seconds, and the server
        // logs ENDVOICE at the end.
        hosts[0].Send("press voiceOff", "wait 3", "press voiceOn");
        server.Expect("ENDVOICE");
        hosts[1].Send("wait 5");
        hosts[1].Until("playing", false);
        // The number of chunks is one fewer than the server's "VOICE from" lines, and the third
        // word of each "speaker: at" line is that chunk's start time.
        int chunks = server.Lines("VOICE from").Length - 1;
        float[] times = hosts[1].Lines("speaker: at").Select(l => float.Parse(l.Split(' ')[2])).ToArray();
        Assert.Equal(chunks, times.Length);
        // Starts at least 0.99 seconds apart mean no chunk was cut off by the next one.
        for (int i = 1; i < times.Length; i++) Assert.True(times[i] - times[i - 1] >= 0.99f, "cut off at " + times[i]);
    }

    [Fact]
    public void QuitTellsTheServerAndOthersSeeItLeave()
    {
        Running server = Server();
        Running alice = LogIn("alice", "secret1"), bob = LogIn("bob", "secret2");
        alice.Until("avatar of bob");
        // Quitting must make the server log LEAVING and remove the avatar on the other host.
        bob.Send("press quit");
        server.Expect("LEAVING from 2");
        alice.Until("avatar of bob", false);
    }
}
