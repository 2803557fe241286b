/*
 * Holds one health event as plain mutable state: title, status, message, start, end and
 * last-update times, a tenant count and its services. Fields start as empty strings,
 * DateTime.MinValue and an empty list, and setters store values unchecked.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.Office365HealthAgent
{
	public class Office365Event
	{
		private int affectedTenantCount;

		private string title = string.Empty;
		private string status = string.Empty;

		private DateTime endTime = DateTime.MinValue;
		private DateTime startTime = DateTime.MinValue;
		private DateTime lastUpdate = DateTime.MinValue;

		private List<Office365Service> services = new List<Office365Service>();
		private string message = String.Empty;

		public string Title
		{
			get => title;
			set => title = value;
		}

		public string Status
		{
			get => status;
			set => status = value;
		}

		public DateTime EndTime
		{
			get => endTime;
			set => endTime = value;
		}

		public int AffectedTenantCount
		{
			get => affectedTenantCount;
			set => affectedTenantCount = value;
		}

		/// <summary>
		/// The getter hands out the stored list itself, so callers that add or remove services
		/// change this event.
		/// </summary>
		public List<Office365Service> Services
		{
			get => services;
			set => services = value;
		}

		public string Message
		{
			get => message;
			set => message = value;
		}

		public DateTime StartTime
		{
			get => startTime;
			set => startTime = value;
		}

		public DateTime LastUpdate
		{
			get => lastUpdate;
			set => lastUpdate = value;
		}

		public Office365Event() {}
	}
}
