/*
 * Defines the public shapes for check-call schedules and their projected due times, plus thin list
 * wrappers for each. A schedule holds early and late tolerances in minutes, and GetEarlyTime and
 * GetLateTime turn a due time into the bounds of its window. A projected due time stores such a
 * due time with its early and late bounds and the IDs that tie it to a received call, a schedule
 * and a temporal expression. Its setters are internal, so only this assembly fills them. Each
 * collection exposes an indexer and Add over its public Items list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace Welrobex.IS.Libraries.CheckCalls
{
    public class CheckCallProjectedDueTime
    {
        /// <summary>
        /// Browsable(false) hides the ID properties from property grids and designer-driven
        /// binding, while DueTime, DueTimeEarly and DueTimeLate stay visible.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Int64 ProjectedID { get; internal set; }

        [System.ComponentModel.Browsable(false)]
        public Int32 ReceivedID { get; internal set; }

        [System.ComponentModel.Browsable(false)]
        public int CheckCallScheduleID { get; internal set; }

        [System.ComponentModel.Browsable(false)]
        public int TemporalExpressionID { get; internal set; }

        public DateTime DueTime { get; internal set; }

        public DateTime DueTimeEarly { get; internal set; }

        public DateTime DueTimeLate { get; internal set; }
    }

    public class CheckCallProjectedDueTimeCollection
    {
        public CheckCallProjectedDueTimeCollection()
        {
            // The indexer and Add both work on whatever list Items holds, so assigning Items
            // replaces the list they use.
            Items = new List<CheckCallProjectedDueTime>();
        }

        public CheckCallProjectedDueTime this[int index]
        {
            // An index out of range throws ArgumentOutOfRangeException.
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        public List<CheckCallProjectedDueTime> Items { get; set; }


        public void Add(CheckCallProjectedDueTime value)
        {
            Items.Add(value);
        }
    }

    public class CheckCallSchedule
    {
        public CheckCallSchedule()
        {
            // These defaults give a new schedule the state Enabled with public holidays included;
            // the tolerance constructor chains here so it keeps them.
            Enabled = true;
            PublicHolidayMode = CheckCallSchedulePublicHolidayMode.Include;
        }

        /// <summary>
        /// Tolerances are whole minutes; GetEarlyTime subtracts the early one and GetLateTime adds
        /// the late one.
        /// </summary>
        public CheckCallSchedule(int toleranceEarly, int toleranceLate)
            : this()
        {
            ToleranceEarly = toleranceEarly;
            ToleranceLate = toleranceLate;
        }

        public bool Modified { get; set; }

        public int CheckCallScheduleID { get; set; }

        public String SiteID { get; set; }

        public String Name { get; set; }

        public Boolean Enabled { get; set; }

        public int ToleranceEarly { get; set; }

        public int ToleranceLate { get; set; }

        public CheckCallSchedulePublicHolidayMode PublicHolidayMode { get; set; }

        public TemporalExpression TemporalExpression { get; set; }

        public DateTime DateCreated { get; set; }

        public DateTime DateModified { get; set; }

        public Int32 VersionNumber { get; set; }


        /// <summary>
        /// With ToleranceEarly 30 and a due time of 09:00:00, this returns 08:30:00.
        /// </summary>
        public DateTime GetEarlyTime(DateTime value)
        {
            return value.AddMinutes(-1 * this.ToleranceEarly);
        }

        /// <summary>
        /// The extra 59 seconds stretch the bound to the end of the last tolerated minute: with
        /// ToleranceLate 10 and a due time of 09:00:00, this returns 09:10:59.
        /// </summary>
        public DateTime GetLateTime(DateTime value)
        {
            return value.AddMinutes(this.ToleranceLate).AddSeconds(59);
        }
    }

    public class CheckCallScheduleCollection
    {
        public CheckCallScheduleCollection()
        {
            Items = new List<CheckCallSchedule>();
        }

        public CheckCallSchedule this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        public List<CheckCallSchedule> Items { get; set; }


        public void Add(CheckCallSchedule value)
        {
            Items.Add(value);
        }
    }
}
