using System;
using System.Collections.Generic;

namespace Quaravel.DebugTools
{
    /// <summary>
    /// A page of the debug menu: its rows and its sub-pages, in the order they were added.
    /// </summary>
    class Menu
    {
        public readonly List<MenuComponent> Components = new List<MenuComponent>();
        public readonly List<Menu> SubMenus = new List<Menu>();

        public Menu AddMenu(string pTitle)
        {
            var menu = new Menu();
            SubMenus.Add(menu);
            return menu;
        }

        /// <summary>
        /// A text row; the draw callback, if any, updates its text and description on each draw.
        /// </summary>
        public void AddInformation(string pText, string pDescription, Action<ComponentSettings> pOnDraw = null)
        {
            var information = new MCInformation();
            information.Settings.Text = pText;
            information.Settings.Description = pDescription;
            information.OnDrawCallback = pOnDraw;
            Components.Add(information);
        }

        public MCToggleButton AddToggleButton(string pText, bool pValue)
        {
            var button = new MCToggleButton(pValue);
            button.Settings.Text = pText;
            Components.Add(button);
            return button;
        }
    }

    class MCInformation : MenuComponent
    {
        internal override MenuComponentType Type { get { return MenuComponentType.Information; } }
    }

    /// <summary>
    /// A button holding an on/off value; a click flips it. Each change raises ValueChangedEvent.
    /// </summary>
    class MCToggleButton : MenuComponent
    {
        private bool _value;

        public event Action<bool> ValueChangedEvent;

        public MCToggleButton(bool pValue)
        {
            _value = pValue;
            OnClickCallback = () => ToggleValue = !ToggleValue;
        }

        internal override MenuComponentType Type { get { return MenuComponentType.Button; } }

        public bool ToggleValue
        {
            get { return _value; }
            set
            {
                if (_value == value)
                    return;

                _value = value;
                if (ValueChangedEvent != null)
                    ValueChangedEvent(_value);
            }
        }
    }
}
