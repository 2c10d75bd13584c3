/*
 * Deactivates the GameObject it sits on whenever DisableAfter is called.
 */
using UnityEngine;
public class AnimDisableAfter : MonoBehaviour
{
    public void DisableAfter()
    {
        this.gameObject.SetActive(false);
    }
}
