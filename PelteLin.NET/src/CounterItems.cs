/*
 * Named integer counters and a list of them with a find-or-create lookup by case-insensitive name,
 * plus a method that writes every counter to the debug log.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using log4net;


namespace PelteLin.NET
{

    //*******************************************************************************
    //Counter item
    //*******************************************************************************
    public class CounterItem
    {
        public String Id = String.Empty;
        /// <summary>
        /// A newly created counter starts at zero.
        /// </summary>
        public int value = 0;
        public CounterItem(String counterid) { Id = counterid; }
        public void Inc() { value++; }
    }

    //*******************************************************************************
    //List with counter items
    //*******************************************************************************
    public class CounterItems : List<CounterItem>
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Same find-or-create rule as CountHelpers: a case-insensitive match returns the existing
        /// item, otherwise a new item with value 0 is appended and returned.
        /// </summary>
        public new CounterItem this[String id]
        {
            get
            {
                for (int z = 0; z < Count; z++)
                {
                    if (this[z].Id.ToLower() == id.ToLower()) { return this[z]; }
			    }
                CounterItem citem = new CounterItem(id);
                Add(citem);
                return citem;
            }
        }

        /// <summary>
        /// Writes a header with the item count, then one "id: value" line per counter in insertion
        /// order.
        /// </summary>
        public void LogAll()
        {
            log.Debug("CounterItems containing " + Count + " items:");
            foreach (CounterItem citem in this)
            {
                log.Debug(citem.Id + ": " + citem.value);
            }
        }
    }

}
