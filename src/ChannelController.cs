/*
 * On wake, destroys the change tip's GameObject and the channel tag.
 */
using UnityEngine;
using TMPro;

public class ChannelController: MonoBehaviour
{
    public TMP_Text changeTip;
    public GameObject channelTag;

    void Awake()
    {
        Destroy(changeTip.gameObject);
        Destroy(channelTag);
    }
}
