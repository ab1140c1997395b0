// Stand-in for the Unity engine (UnityEngine.EventSystems): the event system keeps the selected object;
// selecting tells the Selectables on the old and new objects (an input field takes or loses focus).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        GameObject m_Selected;
        bool m_Selecting;

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            set
            {
                if (value is null || !s_Systems.Contains(value)) return;
                s_Systems.Remove(value);
                s_Systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting => m_Selecting;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_Selecting || ReferenceEquals(selected, m_Selected)) return;
            m_Selecting = true;
            try
            {
                var old = m_Selected;
                m_Selected = selected;
                if (old != null) foreach (var s in old.GetComponents<Selectable>()) s.OnSelectionChanged(false);
                if (selected != null) foreach (var s in selected.GetComponents<Selectable>()) s.OnSelectionChanged(true);
            }
            finally { m_Selecting = false; }
        }

        void OnEnable() => s_Systems.Add(this);
        void OnDisable() => s_Systems.Remove(this);
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public class StandaloneInputModule : BaseInputModule
    {
    }
}
