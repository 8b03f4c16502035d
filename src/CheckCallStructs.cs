/*
 * Defines the internal data carriers that CheckCallsBll and its data layer pass between them for
 * received calls, missed calls and per-site anomaly settings. CheckCallBasic describes one
 * incoming call, and CheckCallDetail extends it with a received time and display names.
 * CheckCallsMissed pairs a list of missed calls with the anomaly details that
 * CheckMissedCheckCalls matches to them by SiteID. Constructors start every list empty and every
 * name or detail string as "", so readers never meet null there unless a caller assigns it.
 */
using System;
using System.Collections.Generic;


namespace Welrobex.IS.Libraries.CheckCalls
{
    /// <summary>
    /// AnomalyRaise decides whether CheckCallsBll raises an anomaly at all. AnomalyEmail1 and
    /// AnomalyEmail2 become the recipients of a distress email.
    /// </summary>
    class CheckCallAnomalyDetail
    {
        public String SiteID { get; set; }
        public String SiteName { get; set; }
        public String AnomalyCode { get; set; }
        public String AnomalyName { get; set; }
        public bool AnomalyRaise { get; set; }
        public bool AnomalyCritical { get; set; }

        public String AnomalyEmail1 { get; set; }
        public String AnomalyEmail2 { get; set; }
    }

    class CheckCallMissed
    {
        public long ProjectedID { get; set; }
        public int CheckCallScheduleID { get; set; }
        public String SiteID { get; set; }
        public int EmpId { get; set; }
    }

    /// <summary>
    /// CheckMissedCheckCalls takes the first entry in AnomalyDetails whose SiteID equals a missed
    /// call's SiteID. A call with no match is still marked processed.
    /// </summary>
    class CheckCallsMissed
    {
        public CheckCallsMissed()
        {
            CheckCalls = new List<CheckCallMissed>();
            AnomalyDetails = new List<CheckCallAnomalyDetail>();
        }
        public List<CheckCallMissed> CheckCalls { get; set; }
        public List<CheckCallAnomalyDetail> AnomalyDetails { get; set; }
    }

    class CheckCallBasic
    {
        /// <summary>
        /// The backing field lets the Detail setter store a capped copy instead of the value as
        /// given.
        /// </summary>
        private string _Detail;

        public CheckCallBasic()
        {
            AnomalyDetails = new List<CheckCallAnomalyDetail>();
            // This assignment runs through the setter, so Detail starts as "" rather than null.
            Detail = "";
        }

        public String SiteID { get; set; }
        public int SIN { get; set; }
        public int EmployeeClockNumber { get; set; }
        public int TcuMenuCode { get; set; }
        public String Detail
        {
            get { return _Detail; }
            set
            {
                _Detail = value;

                //Truncate to 500 chars
                if (!String.IsNullOrEmpty(_Detail))
                {
                    // A null or empty value is stored as given. A 750-character value is stored as
                    // its first 500 characters, and a 500-character value is kept whole.
                    if (_Detail.Length > 500)
                    {
                        _Detail = _Detail.Substring(0, 500);
                    }
                }
            }
        }

        public bool IsDistress { get; set; }
        public int CheckCallReceivedID { get; set; }

        /// <summary>
        /// The list starts empty. CheckCallsBll.CheckCallReceived searches it by SiteID only after
        /// the save call, so any entry it finds was added after construction.
        /// </summary>
        public List<CheckCallAnomalyDetail> AnomalyDetails { get; set; }
    }

    class CheckCallDetail : CheckCallBasic
    {
        /// <summary>
        /// The base constructor has already set Detail to "" and created AnomalyDetails. This one
        /// also blanks the two names.
        /// </summary>
        public CheckCallDetail()
        {
            Detail = "";
            SiteName = "";
            EmployeeName = "";
        }

        public DateTime RecievedTime { get; set; }

        public String SiteName { get; set; }

        public int SiteContactID { get; set; }
        public String EmployeeName { get; set; }
    }

    class EmployeeDetail
    {
        public EmployeeDetail()
        {
            EmployeeName = "";
        }
        public String EmployeeName { get; set; }
    }
}
