/*
 * Recognises a re-subscribe reply from a cell that earlier received account or marketing messages,
 * marks the cell verified for the client through a stored procedure, and sends a welcome text.
 * IsMatch sets the matched flag that Process acts on, so it must run first. The wasAccount and
 * wasMarketed flags given at construction decide both what the procedure re-enables and which
 * welcome template is used. Templates come from OnMessageLookup and are filled with the formatted
 * phone number and the client name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Zalneza.Common.Utils;

namespace Zalneza.TextmaxxPro.Api
{
  public class SubscribeKeyword : ISmsKeyword, IDisposable
  {
    public event Dispatch OnDispatch;
    public event Record OnRecord;
    public event FindMessage OnMessageLookup;
    public event JournalEntry OnPostEntry;

    #region MEMBERS
    private uint clientId;
    private string clientName;
    private string cell;
    private bool wasAccount;
    private bool wasMarketed;
    private IDbConnection dataView;
    private bool matched;
    #endregion

    public SubscribeKeyword(IDbConnection dataView, uint clientId, string clientName, string cell, bool wasAccount, bool wasMarketed)
    {
      this.cell = cell;
      this.clientId = clientId;
      this.clientName = clientName;
      this.dataView = dataView;
      this.wasAccount = wasAccount;
      this.wasMarketed = wasMarketed;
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
    public bool IsMatch(string message)
    {
      if(string.IsNullOrEmpty(message))
      {
        return(false);
      }
      // A cell that had neither account nor marketing messages can never match, and in that case
      // matched keeps its earlier value.
      if(!wasAccount && !wasMarketed)
      {
        return(false);
      }

      List<string> matches = new List<string>();
      matches.Add("SUBSCRIBE");
      matches.Add("SUBSCRÌBE");
      matches.Add("UNSTOP");

      string msg = Zalneza.Common.Utils.Utilities.AlphaFilter(message).ToUpper();
      matched = matches.Contains(msg);
      return(matched);
    }

    public bool Process()
    {
      #region SUBSCRIBE KEYWORD PROCESSING
      // VerifyMessages runs first, so any 10-digit cell is already prefixed before it is formatted
      // for the text and dispatched.
      if(matched)
      {
        // First Revalidate messages...
        if(VerifyMessages())
        {
          string forScreen = Zalneza.Common.Utils.Utilities.FormatPhone(cell);
          // The promo-only text is the default and stays for cells that were only marketed to. A
          // cell with both account and marketing messages gets welcome-all, and one with account
          // messages alone gets welcome-account-only. In each template {0} is the formatted phone
          // and {1} the client name.
          string optFmt = OnMessageLookup("welcome-promo-only");
          string opted = string.Format(optFmt, forScreen, clientName);
          if(wasAccount && wasMarketed)
          {
            optFmt = OnMessageLookup("welcome-all");
            opted = string.Format(optFmt, forScreen, clientName);
          }
          else if(wasAccount && !wasMarketed)
          {
            optFmt = OnMessageLookup("welcome-account-only");
            opted = string.Format(optFmt, forScreen, clientName);
          }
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
      return(matched);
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
      return(false);
    }
    #endregion

    #region HELPER METHODS
    private bool VerifyMessages()
    {
      // Returns false without a database call when there is no connection or the client id is
      // zero.
      if(dataView == null || clientId <= 0)
      {
        return(false);
      }

      // Example: "5551234567" becomes "15551234567", and the field keeps the new value for the
      // rest of Process.
      if(cell.Length == 10)
      {
        // We must convert this cell to its cannonical format...
        cell = string.Format("1{0}", cell);
      }

      IDbCommand cmd = dataView.CreateCommand();
      cmd.CommandType = CommandType.StoredProcedure;
      cmd.CommandText = "PROC_Mark_Client_Cell_Verified";
      bool success = false;

      cmd.AttachParam("ClientId", clientId, DbType.UInt32);
      cmd.AttachParam("Cell", cell, DbType.String);
      cmd.AttachParam("Account", wasAccount, DbType.Boolean);
      cmd.AttachParam("Marketing", wasMarketed, DbType.Boolean);
      try
      {
        cmd.ExecuteNonQuery();
        success = true;
      }
      catch(Exception e)
      {
        // The failure is logged instead of thrown; returning false means Process sends no welcome.
        Journal("SYSTEM:WARNING", string.Format("Problem acquiring cell payment meta data: {0}", e.Message));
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

      return(success);
    }
    #endregion
  }
}
