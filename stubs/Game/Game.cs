// Stand-in for the game's own classes that the plugin reads and patches (ROUNDS: the card bars
// and their squares, cards, the main camera, the game and player managers, players and their
// skins, the menu's GoBack and the squares' rounded-corner UniformModifier). Global namespace, as
// in the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    private CardBar[] cardBars;

    private void Awake()
    {
        instance = this;
        cardBars = GetComponentsInChildren<CardBar>(true);
    }
}

public class CardBar : MonoBehaviour
{
    // Where a hovered card is shown.
    public GameObject cardPos;
    // The inactive square template: the bar's first child.
    private GameObject source;
    private GameObject currentCard;

    private void Awake()
    {
        source = transform.GetChild(0).gameObject;
    }

    // A picked card gets an active copy of the template, placed after the last square.
    public void AddCard(CardInfo card)
    {
        int count = GetComponentsInChildren<CardBarButton>().Length;
        var size = ((RectTransform)source.transform).rect.width;
        var square = Instantiate(source, source.transform.position, source.transform.rotation, transform);
        square.transform.localPosition = source.transform.localPosition + new Vector3(count * (size + 4f), 0f, 0f);
        square.GetComponent<CardBarButton>().card = card;
        square.SetActive(true);
    }

    public void OnHover(CardInfo card, Vector3 hoverPos)
    {
        StopHover();
        currentCard = Instantiate(card.gameObject, cardPos.transform.position, Quaternion.identity);
        currentCard.SetActive(true);
    }

    public void StopHover()
    {
        Destroy(currentCard);
        currentCard = null;
    }
}

public class CardBarButton : MonoBehaviour
{
    internal CardInfo card;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerEnter(PointerEventData eventData) => GetComponentInParent<CardBar>().OnHover(card, transform.position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerExit(PointerEventData eventData) => GetComponentInParent<CardBar>().StopHover();
}

public class CardInfo : MonoBehaviour
{
    public string cardName;
}

public class CardVisuals : MonoBehaviour
{
    public bool firstValueToSet;
}

public class SetScaleToZero : MonoBehaviour
{
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying;

    private void Awake() => instance = this;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;
}

public class Player : MonoBehaviour
{
    public int playerID;
}

public class PlayerSkin
{
    public Color color;
}

public class GoBack : MonoBehaviour
{
    public UnityEvent goBackEvent = new UnityEvent();
}

// Rounds the corners of a square's image by Radius, in the square's pixels.
public class UniformModifier : MonoBehaviour
{
    public float Radius;
}
