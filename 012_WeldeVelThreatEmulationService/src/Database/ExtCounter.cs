/*
 * Maps one row of the extCounters table for LINQ to SQL. Each row holds an identity key, a
 * required timestamp, two optional strings and a long run of required integer counters. Every
 * property setter follows the same pattern: compare with the current value, raise
 * PropertyChanging, store the field, then raise PropertyChanged with the property name. A
 * DataContext that loads or inserts these objects listens to those events to learn which rows
 * changed, so every write after attach must go through a setter. When rows are loaded, the private
 * fields named in each Storage argument are filled directly, and no events are raised.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WeldeVel.ThreatEmulation.Service.Database
{
	/// <summary>
	/// Rows are read from and written to the table named here, and each Column attribute below
	/// names one of its columns.
	/// </summary>
	[Table(Name = "extCounters")]
	public class ExtCounter : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// _Id holds the database-generated key. It stays 0 on a new object until SubmitChanges
		/// inserts the row.
		/// </summary>
		private int _Id;

		/// <summary>
		/// _T defaults to DateTime.MinValue, which is below the earliest value the SQL DateTime
		/// type accepts, so T has to be assigned before the row is inserted.
		/// </summary>
		private System.DateTime _T;

		/// <summary>
		/// _S and _N start as null and may stay null, because their columns allow NULL.
		/// </summary>
		private string _S;

		private string _N;

		/// <summary>
		/// _Fs and the other int counter fields start at 0, which satisfies their NOT NULL columns
		/// when a new row is inserted without setting them.
		/// </summary>
		private int _Fs;

		private int _Se;

		private int _Pe;

		private int _El;

		private int _Ce;

		private int _Re;

		private int _Lcb;

		private int _Lcml;

		private int _Lcmm;

		private int _Lcmh;

		private int _Rtexb;

		private int _Raml;

		private int _Ramm;

		private int _Ramh;

		private int _Rcb;

		private int _Rcml;

		private int _Rcmm;

		private int _Rcmh;

		private int _Reb;

		private int _Reml;

		private int _Remm;

		private int _Remh;

		private int _Rif;

		private int _Rwsf;

		private int _Rwof;

		private int _Rlf;

		private int _Rpf;

		private int _Rof;

		/// <summary>
		/// LINQ to SQL needs a parameterless constructor to create objects from query results,
		/// after which it writes the Storage fields directly.
		/// </summary>
		public ExtCounter()
		{
		}

		/// <summary>
		/// IsDbGenerated with IDENTITY leaves the key to the database. AutoSync.OnInsert makes LINQ
		/// to SQL read the new value back into _Id after the insert, so Id is meaningful only after
		/// SubmitChanges.
		/// </summary>
		[Column(Name="id", Storage="_Id", AutoSync=System.Data.Linq.Mapping.AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return _Id;
			}
            set
            {
                // The equality check keeps a write of the same value silent, so the DataContext
                // does not see the row as changed. For example, setting Id to 5 when it is already
                // 5 raises neither event.
                if (_Id != value)
                {
                    // PropertyChanging must fire before the field is overwritten, because the
                    // change tracker copies the original values at that moment. Raising it after
                    // the assignment would record the new value as the original.
                    SendPropertyChanging();
                    _Id = value;
                    // The name passed here lets listeners refresh just this one property.
                    SendPropertyChanged("Id");
                }
            }
		}
		
		[Column(Name="t", Storage="_T", DbType="DateTime NOT NULL")]
		public DateTime T
		{
			get
			{
				return _T;
			}
            set
            {
                // DateTime != compares ticks only. Changing just the Kind of T, for example from
                // Local to Utc with the same ticks, counts as no change and raises no events.
                if ((_T != value))
                {
                    SendPropertyChanging();
                    _T = value;
                    SendPropertyChanged("T");
                }
            }
		}
		
		/// <summary>
		/// No CanBeNull is given, so S is treated as nullable, matching its NVarChar(4000) column
		/// without NOT NULL.
		/// </summary>
		[Column(Name="s", Storage="_S", DbType="NVarChar(4000)")]
		public string S
		{
			get
			{
				return _S;
			}
            set
            {
                // String != compares contents, not references. Assigning an equal string built
                // elsewhere raises no events, while going from null to an empty string counts as a
                // change.
                if ((_S != value))
                {
                    SendPropertyChanging();
                    _S = value;
                    SendPropertyChanged("S");
                }
            }
		}
		
		[Column(Name="n", Storage="_N", DbType="NVarChar(4000)")]
		public string N
		{
			get
			{
				return _N;
			}
            set
            {
                if ((_N != value))
                {
                    SendPropertyChanging();
                    _N = value;
                    SendPropertyChanged("N");
                }
            }
		}
		
		[Column(Name="fs", Storage="_Fs", DbType="Int NOT NULL")]
		public int Fs
		{
			get
			{
				return _Fs;
			}
            set
            {
                if (_Fs != value)
                {
                    SendPropertyChanging();
                    _Fs = value;
                    SendPropertyChanged("Fs");
                }
            }
		}
		
		[Column(Name="se", Storage="_Se", DbType="Int NOT NULL")]
		public int Se
		{
			get
			{
				return _Se;
			}
			set
			{
                if (_Se != value)
                {
                    SendPropertyChanging();
                    _Se = value;
                    SendPropertyChanged("Se");
                }
			}
		}
		
		[Column(Name="pe", Storage="_Pe", DbType="Int NOT NULL")]
		public int Pe
		{
			get
			{
				return _Pe;
			}
			set
			{
				if (_Pe != value)
				{
					SendPropertyChanging();
					_Pe = value;
					SendPropertyChanged("Pe");
				}
			}
		}
		
		[Column(Name="el", Storage="_El", DbType="Int NOT NULL")]
		public int El
		{
			get
			{
				return _El;
			}
			set
			{
				if (_El != value)
				{
					SendPropertyChanging();
					_El = value;
					SendPropertyChanged("El");
				}
			}
		}
		
		[Column(Name="ce", Storage="_Ce", DbType="Int NOT NULL")]
		public int Ce
		{
			get
			{
				return _Ce;
			}
			set
			{
                if (_Ce != value)
                {
                    SendPropertyChanging();
                    _Ce = value;
                    SendPropertyChanged("Ce");
                }
			}
		}
		
		[Column(Name="re", Storage="_Re", DbType="Int NOT NULL")]
		public int Re
		{
			get
			{
				return _Re;
			}
			set
			{
				if (_Re != value)
				{
					SendPropertyChanging();
					_Re = value;
					SendPropertyChanged("Re");
				}
			}
		}
		
		/// <summary>
		/// From Lcb onward every property repeats the Fs pattern with its own column. The string
		/// passed to SendPropertyChanged must match the property name exactly, because listeners
		/// look properties up by that string.
		/// </summary>
		[Column(Name="lcb", Storage="_Lcb", DbType="Int NOT NULL")]
		public int Lcb
		{
			get
			{
				return _Lcb;
			}
            set
            {
                if (_Lcb != value)
                {
                    SendPropertyChanging();
                    _Lcb = value;
                    SendPropertyChanged("Lcb");
                }
            }
		}
		
		[Column(Name="lcml", Storage="_Lcml", DbType="Int NOT NULL")]
		public int Lcml
		{
			get
			{
				return _Lcml;
			}
			set
			{
				if (_Lcml != value)
				{
					SendPropertyChanging();
					_Lcml = value;
					SendPropertyChanged("Lcml");
				}
			}
		}
		
		[Column(Name="lcmm", Storage="_Lcmm", DbType="Int NOT NULL")]
		public int Lcmm
		{
			get
			{
				return _Lcmm;
			}
			set
			{
				if (_Lcmm != value)
				{
					SendPropertyChanging();
					_Lcmm = value;
					SendPropertyChanged("Lcmm");
				}
			}
		}
		
		[Column(Name="lcmh", Storage="_Lcmh", DbType="Int NOT NULL")]
		public int Lcmh
		{
			get
			{
				return _Lcmh;
			}
			set
			{
				if (_Lcmh != value)
				{
					SendPropertyChanging();
					_Lcmh = value;
					SendPropertyChanged("Lcmh");
				}
			}
		}
		
		/// <summary>
		/// Each Column Name must match a column in extCounters exactly, and each Storage must name
		/// an existing private field. A mismatch shows up when the mapping is first used, not at
		/// compile time.
		/// </summary>
		[Column(Name="rtexb", Storage="_Rtexb", DbType="Int NOT NULL")]
		public int Rtexb
		{
			get
			{
				return _Rtexb;
			}
			set
			{
				if (_Rtexb != value)
				{
					SendPropertyChanging();
					_Rtexb = value;
					SendPropertyChanged("Rtexb");
				}
			}
		}
		
		[Column(Name="raml", Storage="_Raml", DbType="Int NOT NULL")]
		public int Raml
		{
			get
			{
				return _Raml;
			}
			set
			{
				if (_Raml != value)
				{
					SendPropertyChanging();
					_Raml = value;
					SendPropertyChanged("Raml");
				}
			}
		}

		[Column(Name="ramm", Storage="_Ramm", DbType="Int NOT NULL")]
		public int Ramm
		{
			get
			{
				return _Ramm;
			}
			set
			{
				if (_Ramm != value)
				{
					SendPropertyChanging();
					_Ramm = value;
					SendPropertyChanged("Ramm");
				}
			}
		}
		
		[Column(Name="ramh", Storage="_Ramh", DbType="Int NOT NULL")]
		public int Ramh
		{
			get
			{
				return _Ramh;
			}
			set
			{
				if (_Ramh != value)
				{
					SendPropertyChanging();
					_Ramh = value;
					SendPropertyChanged("Ramh");
				}
			}
		}
		
		[Column(Name="rcb", Storage="_Rcb", DbType="Int NOT NULL")]
		public int Rcb
		{
			get
			{
				return _Rcb;
			}
			set
			{
				if (_Rcb != value)
				{
					SendPropertyChanging();
					_Rcb = value;
					SendPropertyChanged("Rcb");
				}
			}
		}
		
		[Column(Name="rcml", Storage="_Rcml", DbType="Int NOT NULL")]
		public int Rcml
		{
			get
			{
				return _Rcml;
			}
			set
			{
                if (_Rcml != value)
                {
                    SendPropertyChanging();
                    _Rcml = value;
                    SendPropertyChanged("Rcml");
                }
			}
		}
		
		[Column(Name="rcmm", Storage="_Rcmm", DbType="Int NOT NULL")]
		public int Rcmm
		{
			get
			{
				return _Rcmm;
			}
			set
			{
				if (_Rcmm != value)
				{
					SendPropertyChanging();
					_Rcmm = value;
					SendPropertyChanged("Rcmm");
				}
			}
		}
		
		[Column(Name="rcmh", Storage="_Rcmh", DbType="Int NOT NULL")]
		public int Rcmh
		{
			get
			{
				return _Rcmh;
			}
			set
			{
				if (_Rcmh != value)
				{
					SendPropertyChanging();
					_Rcmh = value;
					SendPropertyChanged("Rcmh");
				}
			}
		}
		
		[Column(Name="reb", Storage="_Reb", DbType="Int NOT NULL")]
		public int Reb
		{
			get
			{
				return _Reb;
			}
			set
			{
				if (_Reb != value)
				{
					SendPropertyChanging();
					_Reb = value;
					SendPropertyChanged("Reb");
				}
			}
		}
		
		[Column(Name="reml", Storage="_Reml", DbType="Int NOT NULL")]
		public int Reml
		{
			get
			{
				return _Reml;
			}
			set
			{
                if (_Reml != value)
                {
                    SendPropertyChanging();
                    _Reml = value;
                    SendPropertyChanged("Reml");
                }
			}
		}
		
		[Column(Name="remm", Storage="_Remm", DbType="Int NOT NULL")]
		public int Remm
		{
			get
			{
				return _Remm;
			}
			set
			{
				if (_Remm != value)
				{
					SendPropertyChanging();
					_Remm = value;
					SendPropertyChanged("Remm");
				}
			}
		}
		
		[Column(Name="remh", Storage="_Remh", DbType="Int NOT NULL")]
		public int Remh
		{
			get
			{
				return _Remh;
			}
			set
			{
				if (_Remh != value)
				{
					SendPropertyChanging();
					_Remh = value;
					SendPropertyChanged("Remh");
				}
			}
		}
		
		[Column(Name="rif", Storage="_Rif", DbType="Int NOT NULL")]
		public int Rif
		{
			get
			{
				return _Rif;
			}
			set
			{
				if (_Rif != value)
				{
					SendPropertyChanging();
					_Rif = value;
					SendPropertyChanged("Rif");
				}
			}
		}
		
		[Column(Name="rwsf", Storage="_Rwsf", DbType="Int NOT NULL")]
		public int Rwsf
		{
			get
			{
				return _Rwsf;
			}
			set
			{
				if (_Rwsf != value)
				{
					SendPropertyChanging();
					_Rwsf = value;
					SendPropertyChanged("Rwsf");
				}
			}
		}
		
		[Column(Name="rwof", Storage="_Rwof", DbType="Int NOT NULL")]
		public int Rwof
		{
			get
			{
				return _Rwof;
			}
			set
			{
				if (_Rwof != value)
				{
					SendPropertyChanging();
					_Rwof = value;
					SendPropertyChanged("Rwof");
				}
			}
		}
		
		[Column(Name="rlf", Storage="_Rlf", DbType="Int NOT NULL")]
		public int Rlf
		{
			get
			{
				return _Rlf;
			}
            set
            {
                if (_Rlf != value)
                {
                    SendPropertyChanging();
                    _Rlf = value;
                    SendPropertyChanged("Rlf");
                }
            }
		}
		
		[Column(Name="rpf", Storage="_Rpf", DbType="Int NOT NULL")]
		public int Rpf
		{
			get
			{
				return _Rpf;
			}
			set
			{
				if (_Rpf != value)
				{
					SendPropertyChanging();
					_Rpf = value;
					SendPropertyChanged("Rpf");
				}
			}
		}
		
		/// <summary>
		/// Rof is the last mapped column. A new column needs a private field, a Column attribute
		/// whose Storage names that field, and the same compare, notify and store setter.
		/// </summary>
		[Column(Name="rof", Storage="_Rof", DbType="Int NOT NULL")]
		public int Rof
		{
			get
			{
				return _Rof;
			}
			set
			{
				if (_Rof != value)
				{
					SendPropertyChanging();
					_Rof = value;
					SendPropertyChanged("Rof");
				}
			}
		}

        /// <summary>
        /// The change tracker subscribes to PropertyChanging once the object is attached. Without a
        /// subscriber the setters still store values, but nothing records the change.
        /// </summary>
        public event System.ComponentModel.PropertyChangingEventHandler PropertyChanging;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The shared empty-name arguments only tell handlers that some property of this row is
        /// about to change, not which one. The method is virtual so a subclass can extend it.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((PropertyChanging != null))
            {
                PropertyChanging.Invoke(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// Unlike the changing notification, this creates new event arguments on each call, so each
        /// one carries the name of the property just set.
        /// </summary>
        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((PropertyChanged != null))
            {
                PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One static instance with an empty property name is reused for every PropertyChanging
        /// call on every ExtCounter object, which avoids an allocation per set. It is created
        /// during type initialization, before any setter can use it.
        /// </summary>
        private static System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new System.ComponentModel.PropertyChangingEventArgs(string.Empty);
    }
}
