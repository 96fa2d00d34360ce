/*
 * Runs the classroom board screen: it opens a shared drawing board when the "Board" object is
 * clicked, exchanges the board image, chat text, slides and microphone audio through
 * Client.instance, and applies what arrives from it. Update drives everything on timers while
 * Client.instance.board is true: users whose role is not 2 push the board PNG and voice chunks
 * every interval seconds, and incoming voice chunks are played back one after another from
 * audioList. Slides are loaded from disk, scaled to fit 560 pixels, shown locally and sent one PNG
 * at a time. Other scripts reach the single live component through the static instance.
 */
using FreeDraw;
using SFB;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[System.Serializable]
public class Message
{
    public string text;
    public Text textobject;
}

public class Aula : MonoBehaviour
{
    [SerializeField]
    public List<Message> messageList = new List<Message>();
    public GameObject canvas;
    public InputField InputMessage;
    public GameObject chatpannel;
    public GameObject textobject;
    public Image imgBoard;
    public GameObject brushSettings;
    public GameObject showSettingsBtn;
    public GameObject hideSettingsBtn;
    public GameObject nextBtn;
    public GameObject prevBtn;
    public GameObject nextBtnOff;
    public GameObject prevBtnOff;
    public GameObject upload;
    public GameObject delete;
    public GameObject voiceOn;
    public GameObject voiceOff;
    public ScrollRect scrollMessage;
    private string path;
    public Image actualSlide;
    /// <summary>
    /// Position in slides of the slide shown; nextSlide, previousSlide and updateSlide keep it
    /// within the list and toggle the arrow buttons from it.
    /// </summary>
    public int slideIndex;

    /// <summary>
    /// Seconds between board and voice sends, and the length of the playback clip (48000 samples
    /// for 1 second).
    /// </summary>
    private float interval = 1f;
    private float timeBoard = 0f;
    private float timeVoice = 0f;

    public List<Texture2D> slides = new List<Texture2D>();

    public bool voice = false;

    private int lastSample = 0;
    /// <summary>
    /// Sample length of the looping microphone buffer: 5 seconds at 48000 Hz in enableVoice gives
    /// 240000, so SendVoice can wrap read positions with it.
    /// </summary>
    private int max = 240000;
    /// <summary>
    /// True while queued voice chunks are being played in a chain; Update plays the next chunk
    /// whenever the AudioSource stops.
    /// </summary>
    private bool reproducing = false;

    private AudioClip microphoneClip;
    private AudioClip clip;
    private Sprite receivedBoard;
    public AudioSource audioSource;

    private float[] samples;

    /// <summary>
    /// Concurrent queue so chunks from addVoice can be queued while reproduceVoice drains them.
    /// </summary>
    public ConcurrentQueue<float[]> audioList;

    public static Aula instance;

    void Awake()
    {
        instance = this;

        InputMessage = GameObject.Find("inputMessage").GetComponent<InputField>();
        canvas = GameObject.Find("Canvas");
        canvas.SetActive(false);

        audioList = new ConcurrentQueue<float[]>();
        // Mono 48 kHz clip of ceil(48000 * interval) samples, reused for every received chunk.
        clip = AudioClip.Create("voice", (int)Mathf.Ceil(48000f * interval), 1, 48000, false);

        // Only users whose role is not 2 get the upload, brush settings, delete and voice
        // controls.
        if (Client.instance.role != 2)
        {
            upload.SetActive(true);
            showSettingsBtn.SetActive(true);
            delete.SetActive(true);
            voiceOff.SetActive(true);
        }

        MeshRenderer wall = GameObject.Find("wall_invisible").GetComponent<MeshRenderer>();
        wall.enabled = false;

    }
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        //board
        if (Input.GetMouseButtonUp(0))
        {
            // A click opens the board only if it lands on the object named "Board"; voice sending
            // is switched off when it opens.
            if (!Client.instance.board)
            {
                RaycastHit hit;
                Ray screenRay = Camera.main.ScreenPointToRay(Input.mousePosition);

                if (Physics.Raycast(screenRay, out hit))
                {
                    if(hit.transform.name == "Board")
                    {
                        voice = false;
                        canvas.SetActive(true);
                        Client.instance.askBoard();
                        Client.instance.board = true;
                        
                    }
                }
            }

            // For a role other than 2, every mouse release while the board is open sends the
            // board, so each finished stroke goes out at once.
            if(Client.instance.role != 2 && Client.instance.board)
            {
                SendBoard();
            }
        }

        //message sending
        if (Client.instance.board)
        {
            // Both timers run only while the board is open.
            timeBoard += Time.deltaTime;
            timeVoice += Time.deltaTime;
            if (Client.instance.role != 2)
            {
                if (timeBoard >= interval)
                {
                    // The board timer is reset only when a send happens, so once a second has
                    // passed the board goes out on the first frame the drawable is focused.
                    if (UIDrawable.drawable.is_image_focused)
                    {
                        timeBoard = 0f;
                        SendBoard();
                    }
                }
                if (timeVoice >= interval)
                {
                    timeVoice = 0f;
                    if (voice)
                    {
                        SendVoice();
                    }
                }
            }

            if (Input.GetKeyDown(KeyCode.Return))
            {
                Send();
            }
            if(Input.GetKeyDown(KeyCode.Escape))
            {
                canvas.SetActive(false);
                Client.instance.board = false;
            }

            // Chains playback: when a chunk ends and more are expected, the next one is dequeued.
            if(!audioSource.isPlaying && reproducing)
            {
                reproduceVoice();
            }
        }

    }

    public void closeBoard()
    {
        canvas.SetActive(false);
        Client.instance.board = false;
    }

    public void Send()
    {
        string message = InputMessage.text;
        // Empty input is not sent, but focus returns to the field either way so typing can
        // continue.
        if (message != "")
        {
            Client.instance.SendMessage(message, -1);
            InputMessage.text = "";
        }
        InputMessage.Select();
        InputMessage.ActivateInputField();
        return;
    }

    public void SendBoard()
    {
        // Encodes the texture behind the board sprite, which UpdateBoard and the drawable share,
        // as a PNG for Client.
        Sprite sprite = imgBoard.sprite;
        Texture2D texture = sprite.texture;
        byte[] bytes = ImageConversion.EncodeToPNG(texture);
        Client.instance.SendBoard(bytes);
        return;
    }

    public void AddMessage(int sender, string message)
    {
        // Messages that arrive while the board is closed are dropped.
        if (Client.instance.board)
        {
            string name = GameManager.instance.getPlayer(sender).getName();
            Message newMessage = new Message();
            newMessage.text = message;

            // Two entries go into messageList: one holding only the raw text and one holding the
            // sender-prefixed line with its Text object.
            messageList.Add(newMessage);

            Message newText = new Message();
            newText.text = name + ": " + message;
            var text = Instantiate(textobject, chatpannel.transform);
            newText.textobject = text.GetComponent<Text>();

            newText.textobject.text = newText.text;
            messageList.Add(newText);

            // Layout is rebuilt first so the scroll view includes the new line before it is moved
            // to the bottom.
            Canvas.ForceUpdateCanvases();
            scrollMessage.normalizedPosition = new Vector2(0f, 0f);
        }
    }

    public void UpdateBoard(byte[] bytes)
    {
        // The board received before this one is released. The scene's own board is kept.
        if (receivedBoard != null)
        {
            Destroy(receivedBoard.texture);
            Destroy(receivedBoard);
        }
        Texture2D tex = new Texture2D(1000, 750);
        // LoadImage replaces the 1000x750 texture's size with the PNG's own size.
        ImageConversion.LoadImage(tex, bytes);
        Sprite board = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero);

        imgBoard.sprite = board;
        receivedBoard = board;
        // The drawable gets the new sprite and texture so later strokes are drawn on the received
        // board.
        UIDrawable.drawable.drawable_sprite = imgBoard.sprite;
        UIDrawable.drawable.drawable_texture = imgBoard.sprite.texture;

        return;
    }

    public void showSettings()
    {
        showSettingsBtn.SetActive(false);
        hideSettingsBtn.SetActive(true);
        brushSettings.SetActive(true);
    }

    public void hideSettings()
    {
        showSettingsBtn.SetActive(true);
        hideSettingsBtn.SetActive(false);
        brushSettings.SetActive(false);
    }
    public void deleteBoard()
    {
        // The cleared board is sent at once so the others see it empty.
        UIDrawable.drawable.ResetCanvas();
        SendBoard();
    }

    public void uploadImage()
    {
        // Slides are cleared only once files are chosen, so cancelling keeps the list.
        var extensions = new[]
        {
            new ExtensionFilter("Image Files", "png", "jpg", "jpeg" ),
            new ExtensionFilter("Sound Files", "mp3", "wav" ),
            new ExtensionFilter("All Files", "*" ),
        };

        // Multi-select is on, so several files can become a slide set in one go.
        string[] filePaths = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, true);
        if (filePaths.Length > 0 && filePaths[0] != "")
        {
            emptySlides();
            for(int i = 0; i < filePaths.Length; i++)
            {
                Texture2D tex = new Texture2D(560,560);
                path = filePaths[i]; //extract path from filers
                if(i != 0)
                path = path.Remove(0, 1);
                byte[] bytes = File.ReadAllBytes(path);
                ImageConversion.LoadImage(tex, bytes);
                //resize
                if (tex.height > tex.width)
                    tex = Resize(tex, 560 * tex.width / tex.height, 560);
                else
                if (tex.height < tex.width)
                    tex = Resize(tex, 560, 560 * tex.height / tex.width);
                else
                    tex = Resize(tex, 560, 560);

                slides.Add(tex);
            }
            // The first slide is shown, and the next arrow appears only when there is a second
            // slide.
            slideIndex = 0;
            Sprite slide = Sprite.Create(slides[slideIndex], new Rect(0, 0, slides[slideIndex].width, slides[slideIndex].height), Vector2.zero);
            actualSlide.sprite = slide;
            nextBtn.SetActive(false);
            prevBtn.SetActive(false);
            if (slides.Count > 1)
                nextBtn.SetActive(true);

            // Remote slides are cleared before the new set is sent, then the shown index is sent
            // so receivers display slide 0.
            Client.instance.emptySlides();
            SendSlides();
            Client.instance.UpdateSlide(slideIndex);
        }

        return;
    }

    private Texture2D Resize(Texture2D texture2D, int targetX, int targetY)
    {
        // Scaling happens on the GPU: Blit stretches the source into a render texture of the
        // target size, and ReadPixels copies it back from the active render texture.
        RenderTexture rt = new RenderTexture(targetX, targetY, 24);
        RenderTexture.active = rt;
        Graphics.Blit(texture2D, rt);
        Texture2D result = new Texture2D(targetX, targetY);
        result.ReadPixels(new Rect(0, 0, targetX, targetY), 0, 0);
        result.Apply();
        // The active render texture is reset so later reads do not use it.
        RenderTexture.active = null;
        rt.Release();
        return result;
    }


    public void nextSlide()
    {
        // At the last slide the index is unchanged, but the index is still sent.
        if (slideIndex != slides.Count - 1)
        {
            slideIndex++;
            if (slideIndex == slides.Count - 1)
            {
                nextBtn.SetActive(false);
            }
            // Moving from slide 0 to 1 is the only step that brings back the previous arrow.
            if (slideIndex == 1)
            {
                prevBtn.SetActive(true);
            }

            Sprite slide = Sprite.Create(slides[slideIndex], new Rect(0, 0, slides[slideIndex].width, slides[slideIndex].height), Vector2.zero);
            actualSlide.sprite = slide;


        }
        Client.instance.UpdateSlide(slideIndex);
    }

    public void previousSlide()
    {
        if (slideIndex != 0)
        {
            slideIndex--;
            if (slideIndex == 0)
            {
                prevBtn.SetActive(false);
            }
            // Landing on the second-to-last slide means a next slide exists again.
            if (slideIndex == slides.Count - 2)
            {
                nextBtn.SetActive(true);
            }

            Sprite slide = Sprite.Create(slides[slideIndex], new Rect(0, 0, slides[slideIndex].width, slides[slideIndex].height), Vector2.zero);
            actualSlide.sprite = slide;

        }
        Client.instance.UpdateSlide(slideIndex);

    }

    public void SendSlides()
    {
        
        // One message per slide in list order; receivers append them through addSlide, so that
        // order becomes their slide order.
        for (int i = 0; i < slides.Count; i++) {
            Texture2D texture = slides[i];
            Client.instance.SendSlide(ImageConversion.EncodeToPNG(texture));
        }
    }

    public void addSlide(byte[] bytes)
    {
        // LoadImage gives the texture the received PNG's size, so the 560x560 start size does not
        // stay.
        Texture2D tex = new Texture2D(560, 560);
        ImageConversion.LoadImage(tex, bytes);
        slides.Add(tex);
    }

    public void updateSlide(int index)
    {
        // List indexing throws if index is outside slides, so the slide must have arrived through
        // addSlide first.
        slideIndex = index;
        Sprite slide = Sprite.Create(slides[index], new Rect(0, 0, slides[index].width, slides[index].height), Vector2.zero);
        actualSlide.sprite = slide;
        // Here arrows are only turned on, for users whose role is not 2, when a slide exists on
        // that side.
        if (Client.instance.role != 2)
        {
            int n = slides.Count;
            if (index > 0)
            {
                prevBtn.SetActive(true);
            }
            if (index < n - 1)
            {
                nextBtn.SetActive(true);
            }
        }
    }

    public void emptySlides()
    {
        slides.Clear();
    }

    public void SendVoice()
    {
        int position = Microphone.GetPosition(null);
        // Counts new samples since the last send, wrapping at max; e.g. position 1000 after
        // lastSample 239000 gives (240000 - 239000 + 1000) % 240000 = 2000.
        int n_samples = (max - lastSample + position) % max;
        Debug.Log("POS: " + position + " LAST SAMPLE: " + lastSample + " DIFF: " + n_samples);

        if (n_samples > 0)
        {
            Debug.Log(microphoneClip.channels);
            // Buffer size is samples times channels because GetData fills interleaved data for
            // every channel.
            samples = new float[n_samples * microphoneClip.channels];
            microphoneClip.GetData(samples, lastSample);
        }
        // Advancing lastSample to the current position means the next send starts where this one
        // ended.
        lastSample = position;

        Client.instance.sendVoice(samples);
    }

    public void addVoice(float[] samples)
    {
        Debug.Log("ADD VOICE");
        Debug.Log(samples.Length);
        if (Client.instance.board)
        {
            audioList.Enqueue(samples);
            // Playback starts only once two chunks are queued, so one chunk is always ready behind
            // the one playing.
            if (audioList.Count > 1 && !reproducing)
            {
                reproducing = true;
                Debug.Log("FIRST REPRODUCE VOICE");
                reproduceVoice();
            }
        }
    }

    void reproduceVoice()
    {
        float[] samples;
        if(audioList.TryDequeue(out samples))
        {
            // A null chunk ends the chain: reproducing goes false and Update stops asking for
            // chunks.
            if(samples == null)
            {
                Debug.Log("RECEIVED NULL");
                reproducing = false;
            }
            else
            {
                clip.SetData(samples, 0);
                // Chunks shorter than the clip are followed by silence so data left from an
                // earlier chunk is not replayed.
                if(samples.Length < Mathf.Ceil(48000 * interval))
                {
                    float[] silence = new float[(int)Mathf.Ceil(48000 * interval) - samples.Length];
                    clip.SetData(silence, samples.Length);
                }

                audioSource.clip = clip;
                audioSource.Play();
            }
        }
    }

    public void enableVoice()
    {
        timeVoice = 0f;
        // The recording restarts at position 0.
        lastSample = 0;
        voice = true;
        voiceOn.SetActive(true);
        voiceOff.SetActive(false);

        // Starts a looping 5-second, 48 kHz recording, whose length matches max; the loop then
        // blocks until the microphone reports a position, meaning recording has begun.
        microphoneClip = Microphone.Start(null, true, 5, 48000);
        while (Microphone.GetPosition(null) < 0) { }
    }

    public void disableVoice()
    {
        voice = false;
        voiceOn.SetActive(false);
        voiceOff.SetActive(true);
        // The samples recorded since the last timed send go out before the microphone stops, then
        // Client is told voice has ended.
        SendVoice();
        Microphone.End(null);
        Client.instance.endVoice();
    }


}
