/*
 * Drives the shrinking danger zone once StartMatch sets the round count. Each round counts down
 * mResizeTimer, shows storm warnings in the ZoneClosing text, then shrinks the mask and minimap
 * view by a falling factor. EndMatch or running out of rounds stops Update's countdown. Start also
 * randomizes the rotation, scale and rock sprite of objects tagged Object.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public partial class MapController : MonoBehaviour
{
    //Attributes in inspector
    [Header("Attributes")]
    public float mResizeTimer;
    public float mResizeTreshold;
    public int mResizeRounds;
    public int mStartSize;

    //Sprites in inspector
    [Header("Objects")]
    public Sprite[] rockSprites;

    //Current state values
    private float mTimer;
    /// <summary>
    /// Shrink factor for the next resize; it drops by 0.025 every round, so later rounds cut a
    /// larger share.
    /// </summary>
    private float mCurrentResizeTreshold;
    private int mCurrentRound;
    private int mCurrentSize;

    //Properties

    public int CurrentRound
    {
        get { return mCurrentRound; }
        set { mCurrentRound = value; }
    }

    //Objects
    private GameObject mMapMask;
    Camera mMinimapCamera;

    Text ZoneClosingText;

    void Start()
    {
        //Init start values
        mTimer = mResizeTimer;
        mCurrentSize = mStartSize;
        mCurrentRound = 0;
        mCurrentResizeTreshold = mResizeTreshold;

        //Find objects
        mMapMask = GameObject.FindGameObjectWithTag("DangerMask");
        mMinimapCamera = GameObject.FindGameObjectWithTag("MinimapCamera").GetComponent<Camera>();
        ZoneClosingText = GameObject.Find("ZoneClosing").GetComponent<Text>();

        //Set Object rotations
        SetObjectsRotations();
    }

    /// <summary>
    /// Function for starting the bomb close
    /// called in GunSpawner Component in Phase 3 coroutine
    /// </summary>
    public void StartMatch() {
        mCurrentRound = mResizeRounds;
    }

    public void EndMatch()
    {
        mCurrentRound = 0;
    }

    void SetObjectsRotations()
    {
        foreach (GameObject mObject in GameObject.FindGameObjectsWithTag("Object"))
        {
            // The int overload of Random.Range gives a whole-degree z angle from 0 to 179, and the
            // scale factor from 0.85 to 1.15 is applied to x and y alike.
            mObject.transform.rotation = Quaternion.Euler(new Vector3(mObject.transform.rotation.eulerAngles.x, mObject.transform.rotation.eulerAngles.y, Random.Range(0, 180)));
            var randomScale = mObject.transform.localScale.x * Random.Range(0.85f, 1.15f);
            mObject.transform.localScale = new Vector3(randomScale, randomScale, 1);

            if (mObject.name == "Rock")
            {
                mObject.GetComponent<SpriteRenderer>().sprite = rockSprites[Random.Range(0, rockSprites.Length)];
            }
        }
    }

    void Update()
    {
        if (mCurrentRound > 0)
        {
            // After the first resize, clears the "Storm closing in!" message once four seconds of
            // the new round have passed.
            if (mCurrentRound < mResizeRounds && mTimer < mResizeTimer - 4)
            {
                ZoneClosingText.text = string.Empty;
            }

            //Timer
            mTimer -= Time.deltaTime;

            // The warning shows while the timer is between 10 and 8 seconds, so mResizeTimer must
            // exceed 8 for it to appear.
            if (mTimer <= 10.0f && mTimer >= 8.0f)
            {
                ZoneClosingText.text = "Storm closing in 10 seconds";
            }

            if (mTimer < 4.0f)
            {
                ZoneClosingText.text = string.Empty;
            }

            if (mTimer <= 0)
            {
                //Decrease rounds
                mCurrentRound--;
                //Reset timer
                mTimer = mResizeTimer;
                //Start decreasing icrementals
                StartCoroutine(Resize());
                //Decrease required timer
                mCurrentResizeTreshold -= 0.025f;
                //Show closing notification
                ZoneClosingText.text = "Storm closing in!";
            }
        }
    }

    /// <summary>
    /// Incremental downsize of the playing field through the use of tresholding.
    /// </summary>
    IEnumerator Resize()
    {
        int mCurrentStartSize = mCurrentSize;
        // Example: size 100 at factor 0.9 becomes 90, and the mask steps 100, 99 … 91, one unit
        // every 0.05 s; the next round at 0.875 rounds 78.75 to 79.
        mCurrentSize = Mathf.RoundToInt(mCurrentSize * mCurrentResizeTreshold);

        //Remove -1 incrementally
        for (int mIterator = mCurrentStartSize; mIterator > mCurrentSize; mIterator--)
        {
            mMapMask.transform.localScale = new Vector3(mIterator, mIterator, 1);
            // Integer division halves the size, so 99 gives an orthographic size of 49.
            mMinimapCamera.orthographicSize = mIterator / 2;
            yield return new WaitForSeconds(0.05f);
        }

        yield break;
    }
}
