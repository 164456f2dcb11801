/*
 * Splits each resource into lanes so that tasks overlapping in time can sit on separate rows.
 * TestSurcharge first removes lane rows from an earlier run (codes containing "____") and copies
 * RESSOURCE into __RESSOURCE on every task, so it can run again on the same tables; with
 * viewSurcharge false it stops there. Otherwise each task that starts while another task of the
 * same resource is running goes to the first lane free at its start, or to a new one, and one
 * resource row per lane is inserted below its parent. PolyDay and PolyDayDetail hold a time span
 * with its length in minutes.
 */
using static PridaRen.General;
using System.Data;

namespace PridaRen.Planning;

public static class PolyPlanning
{
    public static void TestSurcharge( DataTable dtTasks, DataTable dtResources, bool viewSurcharge )
    {
        dtResources.AsEnumerable().Where( r => r.Field<string>( "CODE" )?.Contains( "____" ) ?? false ).ToList().ForEach
            ( r => { r.Delete(); } );
        dtResources.AcceptChanges();
        dtTasks.AsEnumerable().ToList().ForEach( r => { r.SetField( "__RESSOURCE", r["RESSOURCE"] ); } );
        dtTasks.AcceptChanges();
        if ( !viewSurcharge ) return;

        foreach ( var dr in dtResources.AsEnumerable().ToList() )
        {
            //On commence par calculer le nombre de ressource maximum pour cette ressource

            int maxres = 0;
            var tasks = dtTasks.AsEnumerable().Where( r =>
                    !r.IsNull( "DEBUT" ) && !r.IsNull( "FIN" ) &&
                    r.Field<string>( "RESSOURCE" ) == $"{dr["CODE"]}" )
                .Select( r => new { Row = r, id = r.Field<int>( "ID" ), Debut = r.Field<DateTime>( "DEBUT" ), Fin = r.Field<DateTime>( "FIN" ) } )
                .OrderBy( t => t.Debut )
                .ThenBy( t => t.Fin )
                .ToList();

            foreach ( var t in tasks )
            {
                var res = tasks.Where( t2 => t2.Debut <= t.Debut && t2.Fin > t.Debut && t2.id != t.id ).ToList();
                if ( res.Count < 1 ) continue;
                bool noFreeLane = true;
                // Index -1 stands for the parent resource and is never chosen, so only the
                // existing lanes 0 to maxres-1 are tried. Example for A 8-10, B 9-11, C 9:30-12: A
                // stays on R, B finds no lane and opens R____000, and C finds B on lane 000 and
                // opens R____001, giving maxres 2.
                for ( int sres = -1; sres < maxres; sres++ )
                {
                    string whres = sres == -1 ? $"{t.Row["RESSOURCE"]}" : $"{t.Row["RESSOURCE"]}____{sres:000}";
                    if ( tasks.Where( t2 => t2.Debut <= t.Debut
                                             && t2.Fin > t.Debut && t2.id != t.id
                                             && $"{t2.Row["__RESSOURCE"]}".EndsWith( whres ) ).ToList().Count == 0 && sres > -1 )
                    {
                        t.Row["__RESSOURCE"] = $"{t.Row["RESSOURCE"]}____{sres:000}";
                        noFreeLane = false;
                        break;
                    }
                }

                if ( noFreeLane )
                {
                    t.Row["__RESSOURCE"] = $"{t.Row["RESSOURCE"]}____{maxres:000}";
                    maxres++;
                }
            }

            // Lanes go right after the parent, in order. The outer loop walks a copied list, so
            // the inserted rows are not visited.
            int startIndex = dtResources.Rows.IndexOf( dr ) + 1;
            for ( int i = 0; i < maxres; i++ )
            {
                DataRow newRow = dtResources.NewRow();
                newRow["CODE"] = $"{dr["CODE"]}____{i:000}";
                dtResources.Rows.InsertAt( newRow, startIndex + i );
            }
        }
    }
}

public class PolyDay
{
    public DateTime StartDate;
    public DateTime EndDate;
    public long During;
    public List<PolyDayDetail> Nw;
    public List<PolyDayDetail> Tk;

    public PolyDay( DateTime startDate, DateTime endDate )
    {
        StartDate = startDate;
        EndDate = endDate;
        During = ( long )( endDate - startDate ).TotalMinutes;
        Nw = new List<PolyDayDetail>();
        Tk = new List<PolyDayDetail>();
    }
}

public class PolyDayDetail
{
    public string Resource;
    public DateTime StartDate;
    public DateTime EndDate;
    public long During;
    public long StartDuring;
    public DataRow Row;

    public PolyDayDetail( string resource, DateTime startDateOfColumn, DateTime startDate, DateTime endDate, DataRow row )
    {
        Resource = resource;
        StartDate = startDate;
        EndDate = endDate;
        During = ( long )( endDate - startDate ).TotalMinutes;
        // This is the offset from the column start. For example, a column starting at 08:00 and a
        // task starting at 09:15 give 75.
        StartDuring = ( long )( startDate - startDateOfColumn ).TotalMinutes;
        Row = row;
    }
}
