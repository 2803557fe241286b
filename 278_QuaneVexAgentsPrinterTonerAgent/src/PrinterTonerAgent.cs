/*
 * Monitors a printer's toner and supply levels over SNMP as a pluggable agent. execute reads its
 * parameters, fills in defaults and hands the checking to PrinterTonerFuncs, then adds a summary
 * value that mirrors the final state. action does its own checks: it resolves and pings the host,
 * reads two SNMP values, lets PrinterChoose judge them, and raises one failure or success event.
 * getRemoteData lists the printer's supplies, and getConfigurations offers one configuration for
 * each printer found by SNMP discovery. Both execute and action need the "ip" parameter and return
 * early without it.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Agents;
using QuaneVex.DataTypes.Agents;
using System.Net.NetworkInformation;
using System.Net;
using log4net;



namespace QuaneVex.Agents.PrinterTonerAgent {
  [QuaneVex.DataTypes.Agents.Agent( "PrinterTonerAgent", "72E57CDD-CB0C-4b95-AF76-A0550F9E38A9", true, Author = "Max Sample", Version = "1.0.0.367", CreateDate = "09.03.2010", Category = "Network" )]
  public class PrinterTonerAgent : QuaneVex.Agent.Generics.GenericAgent {

    /// <summary>
    /// OID read into printerName in action and passed to PrinterChoose.
    /// </summary>
    private const string deviceNameOID = ".1.3.6.1.2.1.25.3.2.1.3.1";
    /// <summary>
    /// OID read into deviceSysName in action; both values go to PrinterChoose together with the
    /// address.
    /// </summary>
    private const string sysName       = ".1.3.6.1.2.1.1.1.0";

    /// <summary>
    /// Set again on every call to action, so these hold only the latest run's outcome.
    /// </summary>
    PrinterChoose printerChoose;
    List<string> successList;
    List<string> errorList;

    /// <summary>
    /// Shared helper used by execute and getRemoteData; action does not use it.
    /// </summary>
    PrinterTonerFuncs funcs = new PrinterTonerFuncs();

    public PrinterTonerAgent() {

    }

    public override QuaneVex.DataTypes.Agents.Result execute() {
      Result result = new Result( "main", 100, base.Guid );

      // Without an ip the result is returned as SoftError before the summary value is added.
      if ( no_arguments() ) {
        result.State = ResultState.SoftError;
        return result;
      }

      try {
        String ip = base.Parameter[ "ip" ];
        // TryParse leaves false on unparseable text, so an invalid value behaves like an absent
        // one.
        bool offlineTimer = false;
        if ( !base.isParameterEmpty( "offlineTimer" ) )
          bool.TryParse( base.Parameter[ "offlineTimer" ], out offlineTimer );

        bool ignoreDrumUnit = false;
        try {
          if ( !base.isParameterEmpty( "ignoreDrumUnit" ) ) {
            bool.TryParse( base.Parameter[ "ignoreDrumUnit" ], out ignoreDrumUnit );
          }
        } catch ( Exception ) { }

        // int.Parse throws on non-numeric text, and the outer catch then turns the whole result
        // into Unknown.
        int minTonerLevel = 20;
        if ( !base.isParameterEmpty( "minTonerLevel" ) )
          minTonerLevel = int.Parse( base.Parameter[ "minTonerLevel" ] );

        String ignoreList = String.Empty;
        try {
          if ( !base.isParameterEmpty( "ignoreList" ) )
            ignoreList = base.Parameter[ "ignoreList" ];
        } catch ( Exception ) { }

        String community = "public";
        try {
          if ( !base.isParameterEmpty( "community" ) ) {
            community = base.Parameter[ "community" ];
          }
        } catch ( Exception ) { }

        // The prepared result is passed in and replaced by whatever the helper returns.
        result = funcs.getPrinterTonerAgent( ip, minTonerLevel, offlineTimer, ignoreDrumUnit, ignoreList, community, result );
      } catch ( Exception ex ) {
        log4.Error( "PrinterTonerFuncs, execute function", ex );

        result.Message = "An unknown error has occured during the initalisation of the printer check";
        result.State = ResultState.Unknown;
        result.addValue( "unknownInitErr", new ResultValue( ResultState.Unknown ) );
      }

      // Also added after the catch path, so the summary carries Unknown when initialisation
      // failed.
      ResultValue summary = new ResultValue( result.State );
      result.addValue( "summary", summary );

      return result;
    }


    public override void action() {

      if ( no_arguments() ) {
        /*  Wrong argument */
        return;
      }

      System.Net.IPAddress address = null;

      bool offlineTimer = false;
      if ( !base.isParameterEmpty( "offlineTimer" ) )
        bool.TryParse( base.Parameter[ "offlineTimer" ], out offlineTimer );

      bool ignoreDrumUnit = false;
      try {
        if ( !base.isParameterEmpty( "ignoreDrumUnit" ) ) {
          bool.TryParse( base.Parameter[ "ignoreDrumUnit" ], out ignoreDrumUnit );
        }
      } catch ( Exception ) { }

      String community = "public";
      try {
        if ( !base.isParameterEmpty( "community" ) ) {
          community = base.Parameter[ "community" ];
        }
      } catch ( Exception ) { }

      try {
        // A non-IP value is treated as a host name and the first DNS address is used; a failed
        // lookup ends in the catch below.
        if ( !System.Net.IPAddress.TryParse( base.Parameter[ "ip" ].ToString(), out address ) ) {
          address = System.Net.Dns.GetHostEntry( base.Parameter[ "ip" ] ).AddressList[ 0 ];
        }

        Ping pingAddress = new Ping();
        // offlineTimer decides whether an unreachable printer ends the run silently or fires a
        // failure event.
        if ( pingAddress.Send( address ).Status != IPStatus.Success ) {
          if ( !offlineTimer ) {
            /* Network offline or host down */
            return;
          } else {
            base.FireExecuteFailedEvent( this, new QuaneVex.DataTypes.Events.ExecuteEventArgs( ExecuteCode( ExecuteState.Error ), base.Guid, "Printer seems to be offline." ) );
            return;
          }
        }
      } catch ( Exception ex ) {
        log4.Error( "Agent Error", ex );
        if ( !offlineTimer ) {
          return;
        } else {
          base.FireExecuteFailedEvent( this, new QuaneVex.DataTypes.Events.ExecuteEventArgs( ExecuteCode( ExecuteState.Error ), base.Guid, "Printer seems to be offline." ) );
          return;
        }
      }
      QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP();
      string printerName = string.Empty;
      string deviceSysName = string.Empty;


      try {
        snmp.Timeout = 10000;
        printerName = snmp.getSNMPValue( address, deviceNameOID, community );
        deviceSysName = snmp.getSNMPValue( address, sysName, community );
      } catch ( Exception ex ) {
        log4.Error( "AgentError", ex );
        base.FireExecuteFailedEvent( this, new QuaneVex.DataTypes.Events.ExecuteEventArgs( ExecuteCode( ExecuteState.Error ), base.Guid, "Printer doesn't support snmp, snmp is not activated or device is offline" ) );
        return;
      }


      // When minTonerLevel is absent, PrinterChoose applies its own threshold; an unparseable
      // value becomes 0 through TryParse.
      if ( base.isParameterEmpty( "minTonerLevel" ) ) {
        printerChoose = new PrinterChoose( printerName, deviceSysName, address, ignoreDrumUnit );
      } else {
        int minLevel = 0;
        int.TryParse( base.Parameter[ "minTonerLevel" ], out minLevel );
        printerChoose = new PrinterChoose( printerName, deviceSysName, address, minLevel, ignoreDrumUnit );
      }

      errorList = printerChoose.ErrorList;
      successList = printerChoose.SuccessList;


      // Each loop returns after its first element, so at most one event fires. Successes are
      // reported only when errorList is empty, and no event fires when both lists are empty.
      foreach ( var error in errorList ) {
        base.FireExecuteFailedEvent( this, new QuaneVex.DataTypes.Events.ExecuteEventArgs( ExecuteCode( ExecuteState.Error ), base.Guid, error, printerChoose.MeasurementValue ) );
        return;
      }

      foreach ( var success in successList ) {
        base.FireExecuteSuccessEvent( this, new QuaneVex.DataTypes.Events.ExecuteEventArgs( ExecuteCode( ExecuteState.OK ), base.Guid, success, printerChoose.MeasurementValue ) );
        return;
      }

    }

    public override string getList( string information ) {
      throw new Exception( "The method or operation is not implemented." );
    }

    /// <summary>
    /// Fills r with supply name and value pairs for the ip host; an exception leaves r as it stood
    /// at that point.
    /// </summary>
    public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData( string information ) {
      RemoteData r = new RemoteData();

      try {
        if ( isParameterEmpty( "ip" ) ) {
          r.setError( "Please fill out the ip first" );
          return r;
        }

        String host = Parameter[ "ip" ];
        var supplies = funcs.getPrinterSupplyList( host );
        // An empty supply map is reported as an error rather than as an empty list.
        if ( supplies.Count == 0 ) {
          r.setError( "No supply information found!" );
          return r;
        }

        foreach ( var k in supplies ) {
          r.addValue( k.Key, k.Value.ToString() );
        }


      } catch ( Exception ) { }

      return r;
    }

    /// <summary>
    /// Only "ip" is checked; every other parameter falls back to a default.
    /// </summary>
    public bool no_arguments() {
      return ( this.isParameterEmpty( "ip" ) );
    }

    public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations() {
      List<QuaneVex.Agent.AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();
      try {

        // Keys are host addresses; only entries whose data isPrinter accepts become
        // configurations.
        var snmpDiscover = QuaneVex.Agents.Helpers.SNMPDiscover.SNMPDiscover.getDiscoverResults();

        foreach ( var item in snmpDiscover ) {
          if ( QuaneVex.Agents.Helpers.SNMPDiscover.SNMPDiscover.isPrinter( item.Value.Data ) ) {

            String name = item.Key;
            // Truncation affects only the display label, for example a 20-character key shows its
            // first 15 characters, while the full key is stored as the ip setting.
            if ( name.Length > 15 ) {
              name = name.Substring( 0, 15 );
            }

            AgentConfiguration c = new AgentConfiguration( this.AgentType, "Printer(" + name + ")", 30 );
            c.addSetting( "ip", item.Key );
            list.Add( c );
          }
        }


      } catch ( Exception ex ) {
        // A discovery failure is logged, and the configurations collected up to that point are
        // still returned.
        log4.Error( "Printer Toner isInstallable", ex );
      }

      return list;
    }
    /// <summary>
    /// Shared logger used by execute, action and getConfigurations.
    /// </summary>
    private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger( typeof( PrinterTonerAgent ) );
  }
}
