/*
 * Wraps a list of temporal expressions; the indexer and Add pass straight through to Items. Items
 * has a public setter, so callers can replace the list, and setting it to null makes both members
 * throw.
 */
using System.Collections.Generic;

namespace Welrobex.IS.Libraries.CheckCalls
{
    internal class TemporalExpressionCollection
    {
        public TemporalExpressionCollection()
        {
            Items = new List<TemporalExpression>();
        }

        #region Public Properties
        public TemporalExpression this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }
        public List<TemporalExpression> Items { get; set; }
        #endregion

        #region Public methods
        public void Add(TemporalExpression value)
        {
            Items.Add(value);
        }
        #endregion
    }
}
