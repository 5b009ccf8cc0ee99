/*
 * Refreshes the command buttons of the in-game UI and handles a few related UI events. For each
 * shown button it checks the local player's unit limit, which may force the cooldown, and then
 * updates the price, cap, icon and name widgets. Widgets are rewritten only when their cached
 * values on the button entry change. GetUIPositions maps a button type to an index into buttons,
 * and types missing from that map are skipped. The file also starts the match countdown, deselects
 * units that can no longer be selected, and switches button flashing on or off.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
    //z Update panel
    private void ShowButton(CommandButtonType button, UnitPrototype prototype, int queueCount, int passengerCount, int price, float cooldown)
    {
        int unitCap = 0;
        bool overCap = false;

        // The paratrooper plane checks only its passengers against the limit; if they don't fit,
        // the cooldown is forced to 1 and the passenger count becomes the displayed cap.
        if (button == CommandButtonType.ParatrooperPlaneButton && !GameLogic.instance.ClientCheckAgainstUnitLimit(GameLogic.instance.localPlayer, passengerCount))
        {
            cooldown = 1f;
            unitCap = passengerCount;
            overCap = true;
        }
        else if(prototype)
        {
            if (prototype.type == UnitType.Vehicle || prototype.type == UnitType.Armor)
            {
                // Vehicles and armor check queued units plus crew plus passengers, e.g. queue 2,
                // crew 3 and passengers 4 asks for 9. The cap shown would be 7, because the queue
                // is left out. Other unit types leave unitCap at 0, which hides the cap widget.
                if (!GameLogic.instance.ClientCheckAgainstUnitLimit(GameLogic.instance.localPlayer, queueCount + prototype.crewNumber + passengerCount))
                {
                    cooldown = 1f;
                    unitCap = prototype.crewNumber + passengerCount;
                    overCap = true;
                }
            }
        }
        // The cooldown overload runs before the index lookup, so it still gets the possibly forced
        // cooldown even when the button has no UI position.
        ShowButton(button, cooldown);
        if (!GetUIPositions().ContainsKey(button)) return;
        int uiIndex = GetUIPositions()[button];

        //z  Displaying the price of a unit/building
        if (price == -1)
        {
            buttons[uiIndex].priceBack.SetActive(false);
            buttons[uiIndex].priceText.enabled = false;
        }
        else
        {
            buttons[uiIndex].priceBack.SetActive(true);
            buttons[uiIndex].priceText.enabled = true;
            // The colour compares the cached price on the button, which is only updated below when
            // the value changes.
            if (buttons[uiIndex].price > GameLogic.instance.GetLocalPlayer().prestige)
            {
                buttons[uiIndex].priceText.color = prestigeRed;
            }
            else
            {
                buttons[uiIndex].priceText.color = prestigeGreen;
            }

            // The text is rebuilt only on change, so it is not re-formatted on every refresh.
            if (price != buttons[uiIndex].price)
            {
                buttons[uiIndex].price = price;
                if (buttons[uiIndex].priceText) buttons[uiIndex].priceText.text = price.ToString();
            }
        }

        //z  Displaying the unit cap of a unit/building
        if (buttons[uiIndex].capBack)
        {
            // A unitCap of 0 means no limit problem was found for this button, so the cap widget
            // is hidden.
            if (unitCap == 0)
            {
                buttons[uiIndex].capBack.SetActive(false);
                buttons[uiIndex].capText.enabled = false;
            }
            else
            {
                buttons[uiIndex].capBack.SetActive(true);
                buttons[uiIndex].capText.enabled = true;
                if (overCap) buttons[uiIndex].capText.color = prestigeRed;
                else buttons[uiIndex].capText.color = prestigeGreen;

                if (unitCap != buttons[uiIndex].cap)
                {
                    buttons[uiIndex].cap = unitCap;
                    if (buttons[uiIndex].capText) buttons[uiIndex].capText.text = unitCap.ToString();
                }
            }
        }

        //z  Displaying name and icon of a unit/building
        if (buttons[uiIndex].prototype != prototype)
        {
            buttons[uiIndex].prototype = prototype;
            if (!prototype) return;
            string proto = prototype.name.ToString().ToLower();
            // Buy image and name of unit or building
            if (MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons.ContainsKey(proto))
            {
                buttons[uiIndex].image.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons[proto];
                buttons[uiIndex].imageDefault.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons[proto];
                buttons[uiIndex].imagePressed.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.smallIcons[proto];

                SpriteState ss = new SpriteState();
                ss.highlightedSprite = buyHL;
                ss.pressedSprite = buyPushed;
                buttons[uiIndex].button.spriteState = ss;
            }
            else
            {
                buttons[uiIndex].imageDefault.sprite = MonoBehaviourSingleton<InfoPanelUI>.instance.missingIcon;
            }

            string unitName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(prototype.feedback.localizedName);            

            buttons[uiIndex].button.transform.Find("Text").GetComponent<Text>().text = unitName;

        }
    }

    //z Start countdown timer
    internal void StartCountDownProcess()
    {
        // Each call adds a new CountdownTimer component to this object.
        GameLogic.instance.countDownProcessStarted = true;
        countdownTimer = gameObject.AddComponent<CountdownTimer>();
        countdownTimer.BeginCountDown(countDownPanel);
    }

    //z Update selection of units.
    private void UpdateUnitSelection()
    {
        // The list is created only when some unit needs deselecting. Deselection happens after the
        // loop, so isSelected is not changed while selectedClientUnits is being enumerated.
        List<Unit> deselect = null;
        foreach (Unit unit in GameLogic.instance.selectedClientUnits)
        {
            if (!unit.IsSelectable())
            {
                if (deselect == null) deselect = new List<Unit>();
                deselect.Add(unit);
            }
        }
        if (deselect != null)
        {
            foreach (Unit unit in deselect)
            {
                unit.isSelected = false;
            }
        }
    }

    //z  Change the appearance of the button.
    internal void FlashUIButtonEvent(CommandButtonType type, bool state)
    {
        if (!GetUIPositions().ContainsKey(type)) return;
        int uiIndex = GetUIPositions()[type];
        buttons[uiIndex].flash = state;
        // When flashing stops, alpha is reset to 1 so the image does not stay partly transparent.
        if (!state)
        {
            Image uiImage = buttons[uiIndex].image;
            Color col = uiImage.color;
            col.a = 1;
            uiImage.color = col;
        }
    }

}
