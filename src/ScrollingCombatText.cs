/*
 * Queues combat text entries for a unit. Each entry is red when the unit belongs to the local
 * player and green otherwise. It is set to expire maxTime seconds after it is added and starts at
 * the current horizontal offset xShift. Start disables the component right away.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Random = UnityEngine.Random;

public class ScrollingCombatText : MonoBehaviour
{
    private static float velocity = 15f;
    private static float maxTime = 2.0f;

    private struct DamageText
    {
        public string text;
        public Color color;
        public float scrollTime;
        public float alpha;
        public Vector2 position;

        public DamageText(string _text, Color _color, float _scrollTime, int xPos)
        {
            this.text = _text;
            this.color = _color;
            this.scrollTime = _scrollTime;
            this.alpha = 1.0f;
            this.position = new Vector2(xPos, 0);
        }

        public void Update()
        {
            // timeLeft counts down from maxTime to 0, so alpha falls from 1 to 0; for example, 0.5
            // s left gives 0.25. The upward step per call shrinks as expiry nears.
            var timeLeft = scrollTime - Time.time;
            this.position.y -= timeLeft * ScrollingCombatText.velocity;
            this.alpha = timeLeft / ScrollingCombatText.maxTime;
            color.a = alpha;
        }
    }
    private Unit unit;
    private List<DamageText> damageTexts = new List<DamageText>();
    private GUIStyle style = new GUIStyle();
    private int xShift = 0;

    void Start()
    {
        enabled = false;

        unit = GetComponent<Unit>();

        style.fontSize = 20;
    }

    public void AddText(string text)
    {
        // With no unit found, the text is dropped.
        if (!unit) return;

        Color color;
        if (unit.state.player == MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
        {
            color = Color.red;
        }
        else
        {
            color = Color.green;
        }


        var damageText = new DamageText(text, color, Time.time + maxTime, xShift);
        damageTexts.Add(damageText);
    }

    public void Update()
    {
        // Adds 5 for 15 frames and subtracts 5 for the next 15, so the offset swings back and
        // forth across 75 pixels over each 30-frame cycle.
        xShift += Time.frameCount % 30 < 15 ? 5 : -5;
    }

    public void OnGUI()
    {
        enabled = false;
    }

}
