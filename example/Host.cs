// The host example: it does Unity's part for the scripts in src/ and no more. It builds the four
// scenes with the objects that the scripts look up or are wired to (blank placeholders for art),
// loads Login and runs the commands read from standard input, one a line (see README.md).
using System;
using System.Linq;
using System.Threading;
using FreeDraw;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// A button: the host's "press" calls the script method that it stands for.
public class ButtonClick : MonoBehaviour
{
    /// <summary>
    /// Set by Button and invoked directly by the "press" command, outside any frame, so a script's
    /// click handler runs between frames rather than inside an Update.
    /// </summary>
    public Action onClick;
}

public class Host
{
    /// <summary>
    /// Three prefabs, Avatar0 to Avatar2, each with a Character, built once outside any scene.
    /// Scene changes never remove them, and every GameManager is handed this same array. Since they
    /// are not in Engine.objects, Wake never gives them Awake; only their clones get it.
    /// </summary>
    static GameObject[] avatars = Enumerable.Range(0, 3).Select(i => {
        GameObject avatar = GameObject.Prefab("Avatar" + i);
        avatar.AddComponent<Character>();
        return avatar;
    }).ToArray();

    /// <summary>
    /// The parent is set before localPosition: the parent setter keeps the world position, and the
    /// assignment that follows then makes the given position relative to the parent.
    /// </summary>
    static GameObject Make(string name, Vector3 position, Transform parent = null, bool active = true)
    {
        GameObject o = new GameObject(name);
        o.transform.parent = parent;
        o.transform.localPosition = position;
        o.SetActive(active);
        return o;
    }

    /// <summary>
    /// Gives the object a collider for Physics.Raycast. The MeshRenderer is there so that Show can
    /// report "hidden" when a script disables it. Both floors use layer 8; every other box keeps
    /// layer 0.
    /// </summary>
    static void Box(string name, Vector3 position, Vector3 size, int layer = 0)
    {
        GameObject o = Make(name, position);
        o.layer = layer;
        o.AddComponent<BoxCollider>().size = size;
        o.AddComponent<MeshRenderer>();
    }

    static Text Label(GameObject o, string text)
    {
        Text label = o.AddComponent<Text>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// Buttons all sit at the origin and are reached by name with GameObject.Find, which only sees
    /// active objects. A button made inactive cannot be pressed until a script activates it.
    /// </summary>
    static GameObject Button(string name, Action click, Transform parent = null, bool active = true)
    {
        GameObject o = Make(name, new Vector3(), parent, active);
        o.AddComponent<ButtonClick>().onClick = click;
        return o;
    }

    /// <summary>
    /// Hands this GameManager the shared avatar prefabs.
    /// </summary>
    static GameObject GameManagerObject(GameObject o)
    {
        o.AddComponent<GameManager>().prefabs = avatars;
        return o;
    }

    /// <summary>
    /// The GameManager here is a live scene object, unlike the prefab handed to GameManagerLoader
    /// in MainScene.
    /// </summary>
    static void Login()
    {
        GameManagerObject(new GameObject("GameManager"));
        Login login = new GameObject("Login").AddComponent<Login>();
        login.InputName = new GameObject("inputName").AddComponent<InputField>();
        login.InputPasword = new GameObject("inputPassword").AddComponent<InputField>();
        login.error = Label(new GameObject("error"), "Wrong name or password");
        login.defaultCon = Label(new GameObject("defaultCon"), "Log in").gameObject;
        // Starts inactive, so it appears only when a script turns it on; the "Log in" label starts
        // visible.
        login.errorCon = Label(Make("errorCon", new Vector3(), null, false), "Can't connect to the server").gameObject;
        Button("login", login.LogIn);
        Button("quit", login.quit);
    }

    static void ChooseCharacter()
    {
        CharacterSelector selector = new GameObject("CharacterSelector").AddComponent<CharacterSelector>();
        selector.inS = Make("inScreen", new Vector3(0, 0, 0));
        selector.outS = Make("offScreen", new Vector3(100, 0, 0));
        // Avatar0 starts at inScreen's position (0, 0, 0) and the other two at offScreen's (100,
        // 0, 0), matching the two marker objects above.
        selector.prefabs = Enumerable.Range(0, 3).Select(i => Make("Avatar" + i, new Vector3(i == 0 ? 0 : 100, 0, 0))).ToArray();
        Button("next", selector.next);
        Button("previous", selector.previous);
        Button("select", selector.select);
    }

    static void MainScene()
    {
        // The floor is centred at (20, 0, 20) with size 40, so it spans 0 to 40 in x and z. The
        // camera is 30 above its centre.
        Box("floor", new Vector3(20, 0, 20), new Vector3(40, 0.1f, 40), 8);
        // The door's x and z, (20, 30), are the same point that the server's door test measures
        // against.
        Box("Cube_door", new Vector3(20, 1, 30), new Vector3(2, 2, 0.4f));
        Box("wall_1", new Vector3(10, 1.5f, 15), new Vector3(10, 3, 0.4f));
        Box("wall_2", new Vector3(30, 1.5f, 15), new Vector3(10, 3, 0.4f));
        Box("wall_invisible", new Vector3(39.8f, 1.5f, 20), new Vector3(0.4f, 3, 40));
        Make("Camera", new Vector3(20, 30, 20)).AddComponent<Camera>();
        // A prefab outside the scene, so it gets no Awake or Update until something instantiates
        // it.
        GameObject floating = GameObject.Prefab("FloatingText");
        floating.AddComponent<FloatingText>();
        Label(floating, "Can't reach the classroom");
        new GameObject("MainSceneLoaded").AddComponent<MainSceneLoaded>().FloatingText = floating;
        new GameObject("GameManagerLoader").AddComponent<GameManagerLoader>().gameManager = GameManagerObject(GameObject.Prefab("GameManager"));
        new GameObject("ChangeAula").AddComponent<ChangeAula>();
        Button("quit", Application.Quit);
    }

    static void Aula()
    {
        // This floor is 20 wide and centred on the origin, so it spans -10 to 10 in x and z.
        Box("floor", new Vector3(0, 0, 0), new Vector3(20, 0.1f, 20), 8);
        Box("Board", new Vector3(0, 1.5f, 9), new Vector3(6, 3, 0.4f));
        Box("Boole_2_door", new Vector3(-9, 1, -9), new Vector3(1, 2, 1));
        Box("wall_invisible", new Vector3(0, 1.5f, -9.8f), new Vector3(20, 3, 0.4f));
        Make("Camera", new Vector3(0, 30, 0)).AddComponent<Camera>();
        GameObject o = new GameObject("Aula");
        Aula aula = o.AddComponent<Aula>();
        aula.audioSource = o.AddComponent<AudioSource>();
        // The canvas stays at the origin, so a child's position is its screen position in pixels.
        Transform canvas = new GameObject("Canvas").transform;
        Make("inputMessage", new Vector3(), canvas).AddComponent<InputField>();
        aula.chatpannel = Make("chatpannel", new Vector3(), canvas);
        aula.scrollMessage = aula.chatpannel.AddComponent<ScrollRect>();
        aula.textobject = GameObject.Prefab("message");
        Label(aula.textobject, "");
        GameObject board = Make("imgBoard", new Vector3(0, 0, 0), canvas);
        aula.imgBoard = board.AddComponent<Image>();
        // The texture starts all white (255 in every byte), so a new board counts 0 dark pixels in
        // Show.
        aula.imgBoard.sprite = Sprite.Create(new Texture2D(400, 300), new Rect(0, 0, 400, 300), Vector2.zero);
        // Scene builders run while Engine.building is set, which makes Wake return at once.
        // UIDrawable's Awake therefore runs only after the whole scene exists, and the sprite
        // assigned above is already there when it reads it.
        board.AddComponent<UIDrawable>();
        // Placed at x = 500, beyond the 400-pixel board, so clicks on the slide fall outside the
        // area that paints.
        aula.actualSlide = Make("slide", new Vector3(500, 0, 0), canvas).AddComponent<Image>();
        // This and the buttons below start inactive, so neither Show nor "press" sees them until
        // the Aula script activates them.
        aula.brushSettings = Label(Make("brushSettings", new Vector3(), canvas, false), "Brush: black, 5 px").gameObject;
        aula.showSettingsBtn = Button("showSettings", aula.showSettings, canvas, false);
        aula.hideSettingsBtn = Button("hideSettings", aula.hideSettings, canvas, false);
        aula.nextBtn = Button("next", aula.nextSlide, canvas, false);
        aula.prevBtn = Button("previous", aula.previousSlide, canvas, false);
        aula.upload = Button("upload", aula.uploadImage, canvas, false);
        aula.delete = Button("delete", aula.deleteBoard, canvas, false);
        aula.voiceOff = Button("voiceOff", aula.enableVoice, canvas, false);
        aula.voiceOn = Button("voiceOn", aula.disableVoice, canvas, false);
        Button("close", aula.closeBoard, canvas);
    }

    static void Run(int frames)
    {
        // Sleeping 33 ms per frame keeps real time close to the fixed game step of 1/30 s. The
        // loop stops early once a quit has run.
        for (int i = 0; i < frames && !Engine.quit; i++) {
            Engine.Frame();
            Thread.Sleep(33);
        }
    }

    static void Show()
    {
        Console.WriteLine("scene " + Engine.scene);
        foreach (GameObject o in Engine.objects.Where(o => o.activeInHierarchy)) {
            string line = o.name + " at " + o.transform.position;
            Character character = o.GetComponent<Character>();
            Camera camera = o.GetComponent<Camera>();
            Text text = o.GetComponent<Text>();
            InputField field = o.GetComponent<InputField>();
            Image image = o.GetComponent<Image>();
            MeshRenderer renderer = o.GetComponent<MeshRenderer>();
            AudioSource source = o.GetComponent<AudioSource>();
            if (character != null) line += ", avatar of " + character.getName();
            if (camera != null && camera.transform.parent != null) line += ", camera behind " + camera.transform.parent.name;
            if (text != null && text.enabled) line += ", text \"" + text.text + "\"";
            if (field != null) line += ", field \"" + field.text + "\"";
            if (image != null && image.sprite != null) {
                Texture2D texture = image.sprite.texture;
                int dark = 0;
                // Each pixel takes four bytes (RGBA). A pixel counts as dark when R+G+B is below
                // 384, an average under 128. One "click" on the board paints a 5 by 5 dot of 25
                // black pixels, so dark goes from 0 to 25.
                for (int p = 0; p < texture.pixels.Length; p += 4)
                    if (texture.pixels[p] + texture.pixels[p + 1] + texture.pixels[p + 2] < 384) dark++;
                line += ", image " + texture.width + "x" + texture.height + ", dark pixels " + dark;
            }
            if (renderer != null && !renderer.enabled) line += ", hidden";
            if (source != null && source.isPlaying) line += ", playing";
            if (o.GetComponent<ButtonClick>() != null) line += ", button";
            Console.WriteLine(line);
        }
        Console.WriteLine();
    }

    static void Command(string[] words)
    {
        // Unknown commands do nothing. Missing words or a name that Find cannot resolve throw, and
        // Main catches and reports the error.
        switch (words[0]) {
        case "type":
            GameObject.Find(words[1]).GetComponent<InputField>().text = words.Length > 2 ? words[2] : "";
            break;
        case "key":
            // The key holds for one frame only, because Engine.Frame clears Input.key at the end
            // of each frame.
            Input.key = (KeyCode)Enum.Parse(typeof(KeyCode), words[1]);
            break;
        case "click":
            // The button is held for exactly one frame, so UIDrawable paints once. mouseUp is then
            // seen by the first frame of Main's following Run and cleared at its end.
            Input.mousePosition = new Vector3(float.Parse(words[1]), float.Parse(words[2]), 0);
            Input.mouseHeld = true;
            Run(1);
            Input.mouseHeld = false;
            Input.mouseUp = true;
            break;
        case "press":
            GameObject.Find(words[1]).GetComponent<ButtonClick>().onClick();
            break;
        case "wait":
            // Seconds are turned into frames at 30 a second: "wait 2" runs 60 frames, and Main
            // adds its usual 10 afterwards.
            Run((int)(float.Parse(words[1]) * 30));
            break;
        case "show":
            Show();
            break;
        }
    }

    public static void Main()
    {
        // LoadScene only records the pending name, so Login is built at the end of the first frame
        // that Run executes.
        Engine.scenes["Login"] = Login;
        Engine.scenes["ChooseCharacter"] = ChooseCharacter;
        Engine.scenes["MainScene"] = MainScene;
        Engine.scenes["Aula"] = Aula;
        SceneManager.LoadScene("Login");
        // These ten frames build Login, then give its scripts Awake and Start before any command
        // is read.
        Run(10);
        string line;
        while (!Engine.quit && (line = Console.ReadLine()) != null) {
            try {
                // Splitting into at most three parts keeps spaces in typed text: "type inputName
                // my name" gives the words "type", "inputName" and "my name".
                if (line.Trim() != "") Command(line.Split(new[] { ' ' }, 3));
            } catch (Exception e) {
                Console.WriteLine("can't do \"" + line + "\": " + e.Message);
            }
            // Each command is followed by ten frames, a third of a second of game time, so scene
            // changes and replies take effect before the next line.
            Run(10);
        }
        // When input ends without a quit, quitting here still gives every live script its
        // OnApplicationQuit.
        if (!Engine.quit) Application.Quit();
        Thread.Sleep(500);
        // Environment.Exit ends the process even if other threads are still running.
        Environment.Exit(0);
    }
}
