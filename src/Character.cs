/*
 * Moves a character toward a target at a fixed speed and turns it toward that target; the user's
 * own character (mainCharacter) turns mouse clicks on the floor or a door into a target sent to
 * the server through Client.SendPosition, and moveTowards starts the actual motion. A
 * camera-to-character raycast hides the wall mesh that blocks the view and shows it again once it
 * no longer blocks. When a move ends it may trigger Client.changeServer or Client.goBack,
 * depending on the reconnecting flag and the back flag set by the click.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class Character : MonoBehaviour
{
    public float Speed = 5f;
    private Vector3 point;
    private bool moving = false;
    private bool back = false;
    private Vector3 dir;
    private Quaternion rotation;

    private float timeRotation = 0f;
    /// <summary>
    /// Seconds of play before the wall-hiding raycast starts; timeRotation only grows, so from then
    /// on it runs every frame.
    /// </summary>
    private float interval = 1f;

    private float time;
    public bool mainCharacter = false;

    public string name;

    /// <summary>
    /// Wall renderer currently hidden for the view; a click on this same wall is cast on through
    /// it.
    /// </summary>
    private MeshRenderer lastHit;

    public Character instance;

    void Awake()
    {
        instance = this;
    }

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if(mainCharacter)
        {
            // Clicks are ignored while the board is open, so drawing does not move the character.
            if (Input.GetMouseButtonUp(0) && !Client.instance.board)
            {

                RaycastHit hit;
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                

                if (Physics.Raycast(ray, out hit))
                {
                    if (SceneManager.GetActiveScene().name == "Aula") {
                        // In the "Aula" scene a hit within 2 units of this fixed point marks the
                        // move as one that calls goBack when it ends.
                        if((hit.point - new Vector3(5.667071f,0.05084048f,0.178f)).magnitude <= 2f)
                        {
                            back = true;
                        }
                    }
                    if (hit.transform.name == "floor" || hit.transform.name == "Cube_door")
                    {
                        point = new Vector3(hit.point.x, transform.position.y, hit.point.z);
                        dir = Vector3.Normalize(point - transform.position);
                        // For hits on a layer other than 8, the target is pulled back 0.5 units
                        // toward the character.
                        if(hit.transform.gameObject.layer != 8)
                        {
                            point = new Vector3(hit.point.x - .5f * dir.x, transform.position.y, hit.point.z - .5f * dir.z);
                        }
                        // The move time is distance over Speed, e.g. 10 units at speed 5 gives 2
                        // seconds.
                        time = Vector3.Distance(point, transform.position) / Speed;
                        Client.instance.SendPosition(point.x, point.y, point.z);
                    }
                    else if (hit.transform.name.StartsWith("wall") || hit.transform.name == "jalousie")
                    {
                        MeshRenderer currentHit = hit.transform.GetComponent<MeshRenderer>();

                        // Only the wall that is currently hidden can be clicked through; the new
                        // ray starts 0.5 units past the hit point so it misses that wall.
                        if(currentHit == lastHit)
                        {
                            //raycast further
                            Ray ray2 = new Ray(hit.point + ray.direction*.5f, ray.direction);
                            if (Physics.Raycast(ray2, out hit))
                            {
                                if(hit.transform.name == "floor" || hit.transform.name == "Cube_door")
                                {
                                    point = new Vector3(hit.point.x, transform.position.y, hit.point.z);
                                    dir = Vector3.Normalize(point - transform.position);
                                    if (hit.transform.gameObject.layer != 8)
                                    {
                                        point = new Vector3(hit.point.x - .5f * dir.x, transform.position.y, hit.point.z - .5f * dir.z);
                                    }
                                    time = Vector3.Distance(point, transform.position) / Speed;
                                    Client.instance.SendPosition(point.x, point.y, point.z);
                                }
                            }
                        }
                    }
                    else if(hit.transform.name == "Boole_2_door")
                    {
                        back = true;
                    }
                }


            }
        }

        //raycast for transparency in the field of view

        timeRotation += Time.deltaTime;

        if (timeRotation >= interval)
        {
            RaycastHit hit;
            Ray screenRay = new Ray(Camera.main.transform.position, transform.position - Camera.main.transform.position);

            if (Physics.Raycast(screenRay, out hit))
            {
                if (hit.transform.name.StartsWith("wall") || hit.transform.name == "jalousie")
                {
                    MeshRenderer wall = GameObject.Find("wall_invisible").GetComponent<MeshRenderer>();
                    if(!wall.enabled)
                    {
                        wall.enabled = false;
                    }

                    MeshRenderer currentHit = hit.transform.GetComponent<MeshRenderer>();
                    // A different blocking wall is hidden and the one hidden before is shown
                    // again.
                    if (currentHit != lastHit)
                    {
                        currentHit.enabled = false;
                        if (lastHit != null)
                            lastHit.enabled = true;
                        lastHit = currentHit;
                    }
                } else
                {
                    // Nothing blocks the view, so any hidden wall is shown again.
                    if (lastHit != null)
                        lastHit.enabled = true;
                    lastHit = null;
                }
            }
            else
            {
                if (lastHit != null)
                    lastHit.enabled = true;
                lastHit = null;
            }
        }
        // Turns at most 60 degrees per second toward the rotation set by moveTowards.
        transform.rotation = Quaternion.RotateTowards(transform.rotation, rotation, Time.deltaTime * 60);
        if (moving)
        {
            // Steps along dir while move time remains; on the last frame it snaps to point so it
            // does not overshoot.
            if (time - Time.deltaTime > 0)
            {
                time -= Time.deltaTime;
                transform.position += (dir * Speed * Time.deltaTime);

            }
            else
            {
                moving = false;
                transform.position = point;
                // Only the user's own character triggers the server change when its move finishes.
                if (Client.instance.reconnecting && mainCharacter)
                    Client.instance.changeServer();

                if(back)
                {
                    Client.instance.goBack();
                    back = false;
                }
            }

        }
    }

    /// <summary>
    /// Sets the target, direction, travel time and facing; Update then moves the character.
    /// </summary>
    public void moveTowards(Vector3 point)
    {
        this.point = point;
        moving = true;
        dir = Vector3.Normalize(point - transform.position);
        time = Vector3.Distance(point, transform.position) / Speed;
        rotation = Quaternion.LookRotation(point - transform.position);
    }

    public string getName()
    {
        return name;
    }
}
