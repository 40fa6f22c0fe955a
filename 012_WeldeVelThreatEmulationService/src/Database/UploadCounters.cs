/*
 * Maps one row of the uploadCounters table for LINQ to SQL. It has an identity key, four NOT NULL
 * DateTime columns, three nullable NVarChar(4000) columns and one NOT NULL int column. As in the
 * other entities, Storage binds columns to private fields so loading bypasses the setters. The
 * setters raise PropertyChanging and PropertyChanged around the write, and only when the value
 * differs, so that a tracking DataContext notices edits.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WeldeVel.ThreatEmulation.Service.Database
{
	[Table(Name="uploadCounters")]
	public class UploadCounters : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _Id;

		/// <summary>
		/// Ud, Cd, Md and Ad are value-type DateTimes, so they are never null; an entity inserted
		/// without assigning them carries DateTime.MinValue.
		/// </summary>
		private DateTime _Ud;

		private DateTime _Cd;

		private DateTime _Md;

		private DateTime _Ad;

		/// <summary>
		/// _P, _N and _S back the nullable string columns and stay null unless assigned.
		/// </summary>
		private string _P;

		private string _N;

		private string _S;

		/// <summary>
		/// Backs a NOT NULL int column; it defaults to 0 on a new entity.
		/// </summary>
		private int _A;

		/// <summary>
		/// One shared instance with an empty property name, reused for every changing notification.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);

		/// <summary>
		/// Identity key assigned by the database and copied back on insert.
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

		[Column(Name="ud", Storage="_Ud", DbType="DateTime NOT NULL")]
		public DateTime Ud
		{
			get
			{
				return this._Ud;
			}
			set
			{
				// DateTime != compares ticks only and ignores Kind, so the same instant labeled
				// differently raises no events.
				if (this._Ud != value)
				{
					this.SendPropertyChanging();
					this._Ud = value;
					this.SendPropertyChanged("Ud");
				}
			}
		}

		[Column(Name="cd", Storage="_Cd", DbType="DateTime NOT NULL")]
		public DateTime Cd
		{
			get
			{
				return this._Cd;
			}
			set
			{
				if (this._Cd != value)
				{
					this.SendPropertyChanging();
					this._Cd = value;
					this.SendPropertyChanged("Cd");
				}
			}
		}

		[Column(Name="md", Storage="_Md", DbType="DateTime NOT NULL")]
		public DateTime Md
		{
			get
			{
				return this._Md;
			}
			set
			{
				if (this._Md != value)
				{
					this.SendPropertyChanging();
					this._Md = value;
					this.SendPropertyChanged("Md");
				}
			}
		}

		[Column(Name="ad", Storage="_Ad", DbType="DateTime NOT NULL")]
		public DateTime Ad
		{
			get
			{
				return this._Ad;
			}
			set
			{
				if (this._Ad != value)
				{
					this.SendPropertyChanging();
					this._Ad = value;
					this.SendPropertyChanged("Ad");
				}
			}
		}

		[Column(Name="p", Storage="_P", DbType="NVarChar(4000)")]
		public string P
		{
			get
			{
				return this._P;
			}
			set
			{
				// Value comparison of strings: assigning an equal string, or null over null,
				// raises nothing.
				if (this._P != value)
				{
					this.SendPropertyChanging();
					this._P = value;
					this.SendPropertyChanged("P");
				}
			}
		}

		[Column(Name="n", Storage="_N", DbType="NVarChar(4000)")]
		public string N
		{
			get
			{
				return this._N;
			}
			set
			{
				if (this._N != value)
				{
					this.SendPropertyChanging();
					this._N = value;
					this.SendPropertyChanged("N");
				}
			}
		}

		[Column(Name="s", Storage="_S", DbType="NVarChar(4000)")]
		public string S
		{
			get
			{
				return this._S;
			}
			set
			{
				if (this._S != value)
				{
					this.SendPropertyChanging();
					this._S = value;
					this.SendPropertyChanged("S");
				}
			}
		}

		[Column(Name="a", Storage="_A", DbType="Int NOT NULL")]
		public int A
		{
			get
			{
				return this._A;
			}
			set
			{
				if (this._A != value)
				{
					this.SendPropertyChanging();
					this._A = value;
					this.SendPropertyChanged("A");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		public UploadCounters()
		{
		}

		/// <summary>
		/// Raises PropertyChanging only when someone is subscribed, such as a DataContext tracking
		/// this entity.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if (this.PropertyChanging != null)
			{
				this.PropertyChanging(this, UploadCounters.emptyChangingEventArgs);
			}
		}

		/// <summary>
		/// Builds fresh arguments carrying the property name for each notification after the field
		/// is written.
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
