/*
 * Holds one menu entry's three texts and three callbacks, set by the constructor and changeable
 * afterward.
 */
using System;

namespace DogSquad
{
    public class MenuItem
    {
        public string Title { get; set; }
        public string RightLabel { get; set; }
        public string Description { get; set; }
        public Action Action { get; set; }
        public Action OnLeft { get; set; }
        public Action OnRight { get; set; }

        /// <summary>
        /// Left and right handlers default to null and must be null-checked before invoking; every
        /// argument is stored unchecked.
        /// </summary>
        public MenuItem(string title, string rightLabel, string description, Action action, Action onLeft = null, Action onRight = null)
        {
            Title = title;
            RightLabel = rightLabel;
            Description = description;
            Action = action;
            OnLeft = onLeft;
            OnRight = onRight;
        }
    }
}
