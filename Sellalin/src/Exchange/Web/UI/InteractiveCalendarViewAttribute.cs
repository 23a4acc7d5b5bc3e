/*
 * Assembly-level flag, allowed at most once per assembly, holding one bool that stays false unless
 * it is set through the constructor or Value. The calendar view control reads it to turn script
 * links on.
 */
using System;

namespace Sellalin.Exchange.Web.UI
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=false)]
    public class InteractiveCalendarViewAttribute : Attribute
    {
        private bool value;

        public InteractiveCalendarViewAttribute()
        {
        }

        public InteractiveCalendarViewAttribute(bool value)
        {
            this.value = value;
        }

        public bool Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }
    }
}
