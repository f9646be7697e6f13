/*
 * Recognises an opt-out reply from a cell and, when it matches, marks that cell stopped for the
 * client through a stored procedure and sends back the stop confirmation text. IsMatch must run
 * before Process, because Process acts only on the matched flag that IsMatch sets. Both stop flags
 * start true and nothing changes them, so the halt request always covers account and marketing
 * messages together. The reply is fetched through OnMessageLookup, sent with OnDispatch and logged
 * with OnRecord, while database errors go to OnPostEntry as warnings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
  public class StopKeyword : ISmsKeyword, IDisposable
  {
    public event Dispatch OnDispatch;
    public event Record OnRecord;
    public event FindMessage OnMessageLookup;
    public event JournalEntry OnPostEntry;

    #region MEMBERS
    private uint clientId;
    private string cell;
    private IDbConnection dataView;
    private bool isMarketed;
    private bool isAccount;
    private bool recentlyMarketed;
    private bool stopMarketing;
    private bool stopAccount;
    private bool matched;
    #endregion

    public StopKeyword(IDbConnection dataView, uint clientId, string cell, bool isMarketed, bool isAccount, bool recentlyMarketed)
    {
      this.cell = cell;
      this.dataView = dataView;
      this.isMarketed = isMarketed;
      this.isAccount = isAccount;
      this.recentlyMarketed = recentlyMarketed;
      this.clientId = clientId;

      this.stopMarketing = true;
      this.stopAccount = true;
    }

    public void Dispose()
    {
      // There is nothing to dispose...
    }

    private void Journal(string action, string message)
    {
      if(OnPostEntry == null)
      {
        return;
      }
      OnPostEntry(action, message);
    }

    #region ISmsKeyword Interface Methods
    /// <summary>
    /// The filtered, upper-cased text must equal one entry as a whole; list membership is not a
    /// search inside it. An empty or null message returns false without touching matched.
    /// </summary>
    public bool IsMatch(string message)
    {
      if(string.IsNullOrEmpty(message))
      {
        return(false);
      }

      List<string> matches = new List<string>();
      matches.Add("STOP");      // This is the mandatory FCC safe-guarding message...
      matches.Add("QUIT");
      matches.Add("CANCEL");
      matches.Add("UNSUBSCRIBE");
      matches.Add("PARE");
      matches.Add("DEJAR");
      matches.Add("CANCELAR");

      string msg = Zalneza.Common.Utils.Utilities.AlphaFilter(message).ToUpper();
      matched = matches.Contains(msg);
      return(matched);
    }

    public bool Process()
    {
      if(!stopAccount && !stopMarketing)
      {
        // We are open for business to Text this cell for both services...
        return(false);
      }

      #region STOP KEYWORD PROCESSING
      // Nothing is sent when the halt fails, so the sender gets no confirmation unless the
      // database update succeeded.
      if(matched)
      {
        // First halt messages...
        if(HaltMessages())
        {
          string opted = OnMessageLookup("stop");
          if(OnDispatch != null)
          {
            OnDispatch(cell, opted, null);
          }
          if(OnRecord != null)
          {
            OnRecord(cell, opted, "SYSTEM", null, false, false, false, false, false, false, null, false, false, false, false, false, false, null);
          }
          return(true);
        }
      }
      #endregion

      return(false);
    }

    public bool IsSubscribe()
    {
      return(false);
    }

    public bool IsPay()
    {
      return(false);
    }

    public bool IsPayOption()
    {
      return(false);
    }

    public bool IsHelp()
    {
      return(false);
    }

    public bool IsStop()
    {
      return(matched);
    }
    #endregion

    #region HELPER METHODS
    private bool HaltMessages()
    {
      // A missing connection or a zero client id returns false without any database call.
      if(dataView == null || clientId <= 0)
      {
        return(false);
      }

      // Example: "5551234567" becomes "15551234567". The field itself is rewritten, so the reply
      // dispatched in Process also goes to the prefixed number; other lengths pass through
      // unchanged.
      if(cell.Length == 10)
      {
        // We must convert this cell to its cannonical format...
        cell = string.Format("1{0}", cell);
      }

      IDbCommand cmd = dataView.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "PROC_Mark_Client_Cell_Stopped";
      string error = null;
      bool success = false;

      cmd.AttachParam("ClientId", clientId, DbType.UInt32);
      cmd.AttachParam("Cell", cell, DbType.String);
      cmd.AttachParam("Account", stopAccount, DbType.Boolean);
      cmd.AttachParam("Marketing", stopMarketing, DbType.Boolean);
      try
      {
        cmd.ExecuteNonQuery();
        success = true;
      }
      catch(Exception e)
      {
        error = string.Format("Unable to halt cell: {0}", e.Message);
        success = false;
      }
      finally
      {
        if(cmd != null)
        {
          cmd.Dispose();
          cmd = null;
        }
      }

      // A failure is logged here rather than thrown, and the false result tells Process to skip
      // the reply.
      if(!string.IsNullOrEmpty(error))
      {
        Journal("SYSTEM:WARNING", error);
      }
      return(success);
    }
    #endregion
  }
}
