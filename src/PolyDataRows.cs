/*
 * Keeps a SQL query that is linked to a parent set and to child sets, so that refreshing one set
 * reloads the sets connected to it. The constructor cuts any trailing ORDER BY off the query and
 * loads the main table. RefreshDatarow builds a WHERE clause from the Links pairs and the parent's
 * CurrentDr, re-runs the query into Dt, and then spreads the refresh down to the children and up
 * to the parent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PridaRen
{

    public class PolyDataWarning : EventArgs
    {
        public string Message;
        public string Title;
        public string Query;

        public PolyDataWarning(string message, string title, string query)
        {
            Message = message;
            Title = title;
            Query = query;
        }
    }

    public class PolyDataRows
    {
        public string SQL;
        public string Where;
        public DataTable Dt;
        public DataTable DtMain;
        public PolyDataRows? Parent;
        public string Links;
        public DataRow CurrentDr;
        public List<PolyDataRows> Childs = [];
        private readonly string orderBy = "";

        public PolyDataRows(string sql, string where, string links, string tableMain)
        {
            // The query is later wrapped as a derived table, so its last ORDER BY is cut off here
            // and re-applied outside. For example, "SELECT A FROM T ORDER BY A" leaves SQL as
            // "SELECT A FROM T ". A match at position 0 is not cut.
            int iPos = sql.LastIndexOf("ORDER BY", StringComparison.CurrentCultureIgnoreCase);
            if (iPos > 0)
            {
                orderBy = General.GetSQLStringWithoutAlias(sql[iPos..]);
                sql = sql[..iPos];
            }
            SQL = sql;
            Where = where;
            Links = links;
            // RefreshDatarow does nothing while this is null, and its TableName names the table
            // that each refresh reads into.
            DtMain = General.Pold.GetDataQuery("SELECT * FROM " + tableMain, tableMain, true, true, false, null, 30000, false, false);
        }

        /// <summary>
        /// Re-queries this set, refreshes every child except the one that made the call, then
        /// refreshes the parent. Passing ExceptChild stops the parent from calling back down into
        /// the child that is already refreshing; a child refreshed by its parent gets itself as
        /// ExceptChild and does not call the parent back.
        /// </summary>
        public void RefreshDatarow(DataRow? dr, PolyDataRows? ExceptChild = null)
        {
            if (DtMain != null)
            {
                var w = Where;
                if (Links != "")
                {
                    // Links holds pairs split on '¦', each written as "parentColumn¶thisColumn".
                    // With "ID¶PARENT_ID" and a parent row whose ID is 5, this adds " WHERE
                    // PARENT_ID = '5'". A pair with no '¶' throws, the error is shown, and only
                    // that pair is skipped.
                    foreach (var link in Links.Split('¦'))
                    {
                        if (link != "" && Parent != null && Parent.CurrentDr != null)
                        {
                            string[] links = link.Split('¶');
                            try
                            {
                                // Where is either empty or begins with WHERE
                                w += $" {(w == "" ? "WHERE" : "AND")} {links[1]} = '{Parent.CurrentDr[links[0]].ToString()?.Replace("'", "''")}'";
                            }
                            catch (Exception ex)
                            {
                                General.ShowMsg("Erreur dans les paramètres de liaisons Pelsanex Secondaire.\r\n" + ex.Message);
                            }
                        }
                    }
                }

                // Narrows the result to the row dr by its primary key, joined with AND when a
                // condition already exists.
                if (dr != null)
                    w += (w != "" ? " AND " : "") + General.Pold.GetPrimaryWhere(dr, w != "");

                // Wrapping SQL as the derived table R lets Where and the link conditions filter on
                // its output columns before orderBy is applied.
                Dt = General.Pold.GetDataQuery($"SELECT * FROM ({SQL}) R {w} {orderBy}", DtMain.TableName, true, false, false, Dt, 30000, false, false);
                // Each child is emptied and then refreshed with itself as ExceptChild, so it
                // reloads its own children but does not call this set again.
                foreach (var c in Childs.Where(o => !ReferenceEquals(o, ExceptChild)))
                {
                    c.Dt?.Clear();
                    c.RefreshDatarow(null, c);
                }
                // A set refreshed by its parent skips this step, which stops the up-and-down
                // recursion.
                if (!ReferenceEquals(ExceptChild, this)) Parent?.RefreshDatarow(Parent.CurrentDr, this);
            }
        }

    }
}
