/*
 * Holds the mutable state of one mobile unit: its identifiers, range and signal status, message
 * counters, send and response timestamps, and a list of log messages. Every property is a plain
 * get/set over its field with no validation, so callers keep related values consistent.
 */
using System;
using System.Collections.Generic;

namespace ZenleRa.Windows.Service.Model
{
public class MobileUnitInfo
{
    /// <summary>
    /// Starts at DateTime.MinValue, so any real timestamp compares later. The other DateTime fields
    /// get the same value implicitly as their default.
    /// </summary>
    private DateTime lastLogClear = DateTime.MinValue;
	private int serialNumber;
	
	private int networkId;
	
	private bool inRange;
	
	private int inRangeChangeCount;
	
	private List<MobileLogComPortMessage> logMessages;
	
	private short signalStrength;
	
	private int messageCountThisRound;
	
	private string lastMessageSent;
	
	private DateTime lastResponseDate;
	
	private DateTime lastMessageSentDate;
    
	private int logMessagesLastDownloadAttempt;

    public MobileUnitInfo()
    {
        // Assigned here so LogMessages is never null after construction, although the setter can
        // still replace it with null.
        LogMessages = new List<MobileLogComPortMessage>();
    }
	
	public int SerialNumber
	{
		get
		{
			return serialNumber;
		}
		set
		{
			serialNumber = value;
		}
	}
    
	public int NetworkId
	{
		get
		{
			return networkId;
		}
		set
		{
			networkId = value;
		}
	}
    
	public bool InRange
	{
		get
		{
			return inRange;
		}
		set
		{
			inRange = value;
		}
	}
    
	public int InRangeChangeCount
	{
		get
		{
			return inRangeChangeCount;
		}
		set
		{
			inRangeChangeCount = value;
		}
	}
    
	public List<MobileLogComPortMessage> LogMessages
	{
		get
		{
			return logMessages;
		}
		set
		{
			// Stores the reference and does not copy the list, so the caller and this object share
			// one list.
			logMessages = value;
		}
	}
    
	public short SignalStrength
	{
		get
		{
			return signalStrength;
		}
		set
		{
			signalStrength = value;
		}
	}
    
	public int MessageCountThisRound
	{
		get
		{
			return messageCountThisRound;
		}
		set
		{
			messageCountThisRound = value;
		}
	}

    public DateTime LastLogClear
    {
        get { return lastLogClear; }
        set { lastLogClear = value; }
    }
	
	public string LastMessageSent
	{
		get
		{
			return lastMessageSent;
		}
		set
		{
			lastMessageSent = value;
		}
	}
    
	public DateTime LastResponseDate
	{
		get
		{
			return lastResponseDate;
		}
		set
		{
			lastResponseDate = value;
		}
	}
    
	public DateTime LastMessageSentDate
	{
		get
		{
			return lastMessageSentDate;
		}
		set
		{
			lastMessageSentDate = value;
		}
	}
    
	public int LogMessagesLastDownloadAttempt
	{
		get
		{
			return logMessagesLastDownloadAttempt;
		}
		set
		{
			logMessagesLastDownloadAttempt = value;
		}
	}
}
}
