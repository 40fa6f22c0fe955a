/*
 * Maps rows of the fileUploads table for LINQ to SQL, each holding a database-generated id, a
 * required extension string and an upload time. Setters skip unchanged values and otherwise raise
 * PropertyChanging before and PropertyChanged after storing, which lets a DataContext track edits
 * to loaded rows.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WeldeVel.ThreatEmulation.Service.Database
{
	[Table(Name = "fileUploads")]
	public class FileUploads : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _Id;

		private string _Extension;

		private System.DateTime _UploadTime;

		public FileUploads()
		{
		}
		
		/// <summary>
		/// Id reads 0 on a new object. AutoSync.OnInsert copies the IDENTITY value back into it
		/// once the insert runs.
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
                if (_Id != value)
                {
                    SendPropertyChanging();
                    _Id = value;
                    SendPropertyChanged("Id");
                }
			}
		}

        /// <summary>
        /// CanBeNull = false together with NOT NULL means Extension must be given a non-null string
        /// before the row is submitted, because a new object starts with null here and the column
        /// rejects NULL.
        /// </summary>
        [Column(Name = "extension", Storage = "_Extension", DbType = "NVarChar(4000) NOT NULL", CanBeNull = false)]
		public string Extension
		{
			get
			{
				return _Extension;
			}
			set
			{
				if (_Extension != value)
				{
					SendPropertyChanging();
					_Extension = value;
					SendPropertyChanged("Extension");
				}
			}
		}
		
		/// <summary>
		/// UploadTime also defaults to DateTime.MinValue, so it must be set to a value within the
		/// SQL DateTime range before the row is inserted.
		/// </summary>
		[Column(Name="uploadTime", Storage="_UploadTime", DbType="DateTime NOT NULL")]
		public DateTime UploadTime
		{
			get
			{
				return _UploadTime;
			}
            set
            {
                if ((_UploadTime != value))
                {
                    SendPropertyChanging();
                    _UploadTime = value;
                    SendPropertyChanged("UploadTime");
                }
            }
		}

        public event System.ComponentModel.PropertyChangingEventHandler PropertyChanging;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((PropertyChanging != null))
            {
                PropertyChanging.Invoke(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((PropertyChanged != null))
            {
                PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        private static System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new System.ComponentModel.PropertyChangingEventArgs(string.Empty);
	}
}
