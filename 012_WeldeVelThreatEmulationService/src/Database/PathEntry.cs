/*
 * Maps one row of the pathEntries table for LINQ to SQL. Column attributes bind each property to a
 * column and, through Storage, to its private field, so rows loaded from the database bypass the
 * setters. Setters raise PropertyChanging, write the field, then raise PropertyChanged, and do so
 * only when the value actually differs. This lets a tracking DataContext capture original values
 * before an edit.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WeldeVel.ThreatEmulation.Service.Database
{
	[Table(Name="pathEntries")]
	public class PathEntry : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _Id;

		private string _FilePath;

		private int _Status;

		/// <summary>
		/// A plain NOT NULL int with no bounds enforced here; a new entity starts at 0.
		/// </summary>
		private int _CheckCount;

		private DateTime _AddedTime;

		/// <summary>
		/// Nullable both in the field and in the column, the only nullable non-string column in
		/// this entity.
		/// </summary>
		private int? _HashId;

		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

		/// <summary>
		/// Database identity; filled in on insert through AutoSync.OnInsert.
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

		[Column(Name="status", Storage="_Status", DbType="Int NOT NULL")]
		public int Status
		{
			get
			{
				return this._Status;
			}
			set
			{
				if (this._Status != value)
				{
					this.SendPropertyChanging();
					this._Status = value;
					this.SendPropertyChanged("Status");
				}
			}
		}

		[Column(Name="checkCount", Storage="_CheckCount", DbType="Int NOT NULL")]
		public int CheckCount
		{
			get
			{
				return this._CheckCount;
			}
			set
			{
				if (this._CheckCount != value)
				{
					this.SendPropertyChanging();
					this._CheckCount = value;
					this.SendPropertyChanged("CheckCount");
				}
			}
		}

		[Column(Name="addedTime", Storage="_AddedTime", DbType="DateTime NOT NULL")]
		public DateTime AddedTime
		{
			get
			{
				return this._AddedTime;
			}
			set
			{
				if (this._AddedTime != value)
				{
					this.SendPropertyChanging();
					this._AddedTime = value;
					this.SendPropertyChanged("AddedTime");
				}
			}
		}

		[Column(Name="hashId", Storage="_HashId", DbType="Int")]
		public int? HashId
		{
			get
			{
				return this._HashId;
			}
			set
			{
				// Lifted != on int?: null to 5 or 5 to null counts as a change, while null to null
				// does not.
				if (this._HashId != value)
				{
					this.SendPropertyChanging();
					this._HashId = value;
					this.SendPropertyChanged("HashId");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		public PathEntry()
		{
		}

		/// <summary>
		/// Passes the shared empty-name arguments, so listeners cannot tell which property is
		/// changing.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if (this.PropertyChanging != null)
			{
				this.PropertyChanging(this, PathEntry.emptyChangingEventArgs);
			}
		}

		protected virtual void SendPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
