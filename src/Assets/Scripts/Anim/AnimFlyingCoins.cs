/*
 * Reads an integer from the first child's Text and adds those coins.
 */
using UnityEngine;

public class AnimFlyingCoins : MonoBehaviour
{
    public void AddCoins()
    {
        int v = int.Parse(gameObject.transform.GetChild(0).GetComponent<UnityEngine.UI.Text>().text);

        Game.Instance.AddCoins(v);
    }
}
