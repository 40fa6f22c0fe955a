/*
 * Maps one row of the infectionEntries table for LINQ to SQL. Each Column attribute binds a
 * property to a column and, through Storage, to its private field, so rows loaded from the
 * database fill the fields directly without running the setters. A setter runs only when code
 * assigns a value. It compares the new value with the stored one and, if they differ, raises
 * PropertyChanging before writing the field and PropertyChanged with the property name afterwards.
 * A tracking DataContext uses that order to capture the old state first, so the edit is found on
 * SubmitChanges.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WeldeVel.ThreatEmulation.Service.Database
{
	[Table(Name="infectionEntries")]
	public class InfectionEntry : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// Stays 0 on a new entity until an insert is submitted; then AutoSync.OnInsert copies the
		/// database-assigned identity back into it.
		/// </summary>
		private int _Id;

		private string _Sha1;

		private string _FilePath;

		private DateTime _DetectionTime;

		private string _XmlReportPath;

		private string _PdfReportPath;

		private int _VerdictConfidence;

		private int _EnforcementAction;

		private int _IsVisibleInUi;

		private int _RemediationId;

		private string _IncidentId;

		private int _DetectionType;

		/// <summary>
		/// A single shared instance with an empty property name is passed for every property, so
		/// PropertyChanging listeners learn only that something is about to change, not what.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

		/// <summary>
		/// IsDbGenerated means the database identity supplies this value, so a value set in code
		/// before insert is not what the row receives.
		/// </summary>
		[Column(Name="id", Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				if (this._Id != value)
				{
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}

		/// <summary>
		/// Fixed width of 40 characters, the length of a SHA-1 digest written as hex; NOT NULL with
		/// CanBeNull=false, so submitting with a null value fails.
		/// </summary>
		[Column(Name="sha1", Storage="_Sha1", DbType="NChar(40) NOT NULL", CanBeNull=false)]
		public string Sha1
		{
			get
			{
				return this._Sha1;
			}
			set
			{
				// String != compares contents, so assigning an equal string raises no events and
				// leaves a tracked entity unmodified.
				if (this._Sha1 != value)
				{
					this.SendPropertyChanging();
					this._Sha1 = value;
					this.SendPropertyChanged("Sha1");
				}
			}
		}

		[Column(Name="filePath", Storage="_FilePath", DbType="NVarChar(4000) NOT NULL", CanBeNull=false)]
		public string FilePath
		{
			get
			{
				return this._FilePath;
			}
			set
			{
				if (this._FilePath != value)
				{
					this.SendPropertyChanging();
					this._FilePath = value;
					this.SendPropertyChanged("FilePath");
				}
			}
		}

		[Column(Name="detectionTime", Storage="_DetectionTime", DbType="DateTime NOT NULL")]
		public DateTime DetectionTime
		{
			get
			{
				return this._DetectionTime;
			}
			set
			{
				// DateTime != compares ticks only and ignores Kind, so switching between local and
				// UTC with the same ticks is not treated as a change.
				if (this._DetectionTime != value)
				{
					this.SendPropertyChanging();
					this._DetectionTime = value;
					this.SendPropertyChanged("DetectionTime");
				}
			}
		}

		/// <summary>
		/// This column and PdfReportPath are the only nullable string columns here, so either may
		/// be left null.
		/// </summary>
		[Column(Name="xmlReportPath", Storage="_XmlReportPath", DbType="NVarChar(4000)")]
		public string XmlReportPath
		{
			get
			{
				return this._XmlReportPath;
			}
			set
			{
				if (this._XmlReportPath != value)
				{
					this.SendPropertyChanging();
					this._XmlReportPath = value;
					this.SendPropertyChanged("XmlReportPath");
				}
			}
		}

		[Column(Name="pdfReportPath", Storage="_PdfReportPath", DbType="NVarChar(4000)")]
		public string PdfReportPath
		{
			get
			{
				return this._PdfReportPath;
			}
			set
			{
				if (this._PdfReportPath != value)
				{
					this.SendPropertyChanging();
					this._PdfReportPath = value;
					this.SendPropertyChanged("PdfReportPath");
				}
			}
		}

		[Column(Name="verdictConfidence", Storage="_VerdictConfidence", DbType="Int NOT NULL")]
		public int VerdictConfidence
		{
			get
			{
				return this._VerdictConfidence;
			}
			set
			{
				if (this._VerdictConfidence != value)
				{
					this.SendPropertyChanging();
					this._VerdictConfidence = value;
					this.SendPropertyChanged("VerdictConfidence");
				}
			}
		}

		[Column(Name="enforcementAction", Storage="_EnforcementAction", DbType="Int NOT NULL")]
		public int EnforcementAction
		{
			get
			{
				return this._EnforcementAction;
			}
			set
			{
				if (this._EnforcementAction != value)
				{
					this.SendPropertyChanging();
					this._EnforcementAction = value;
					this.SendPropertyChanged("EnforcementAction");
				}
			}
		}

		/// <summary>
		/// Stored as an int column, not a bool, so any integer value can be saved.
		/// </summary>
		[Column(Name="isVisibleInUi", Storage="_IsVisibleInUi", DbType="Int NOT NULL")]
		public int IsVisibleInUi
		{
			get
			{
				return this._IsVisibleInUi;
			}
			set
			{
				if (this._IsVisibleInUi != value)
				{
					this.SendPropertyChanging();
					this._IsVisibleInUi = value;
					this.SendPropertyChanged("IsVisibleInUi");
				}
			}
		}

		[Column(Name="remediationId", Storage="_RemediationId", DbType="Int NOT NULL")]
		public int RemediationId
		{
			get
			{
				return this._RemediationId;
			}
			set
			{
				if (this._RemediationId != value)
				{
					this.SendPropertyChanging();
					this._RemediationId = value;
					this.SendPropertyChanged("RemediationId");
				}
			}
		}

		/// <summary>
		/// Fixed width of 36 characters and NOT NULL; an IncidentId must be set before insert.
		/// </summary>
		[Column(Name="incidentId", Storage="_IncidentId", DbType="NChar(36) NOT NULL", CanBeNull=false)]
		public string IncidentId
		{
			get
			{
				return this._IncidentId;
			}
			set
			{
				if (this._IncidentId != value)
				{
					this.SendPropertyChanging();
					this._IncidentId = value;
					this.SendPropertyChanged("IncidentId");
				}
			}
		}

		[Column(Name="detectionType", Storage="_DetectionType", DbType="Int NOT NULL")]
		public int DetectionType
		{
			get
			{
				return this._DetectionType;
			}
			set
			{
				if (this._DetectionType != value)
				{
					this.SendPropertyChanging();
					this._DetectionType = value;
					this.SendPropertyChanged("DetectionType");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		public InfectionEntry()
		{
		}

		/// <summary>
		/// Checks for subscribers before invoking, so an entity with no attached context raises
		/// nothing; virtual so a subclass can change the notification.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if (this.PropertyChanging != null)
			{
				this.PropertyChanging(this, InfectionEntry.emptyChangingEventArgs);
			}
		}

		/// <summary>
		/// Unlike the changing event, this allocates fresh arguments that carry the property name.
		/// </summary>
		protected virtual void SendPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
