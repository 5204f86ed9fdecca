/*
 * Holds one tag's identifier string and an integer stop time as plain settable properties.
 */
namespace Fish
{
	public class LongReachTag
	{

	    private string _RFID;

	    /// <summary>
	    /// Stores any value unchecked, including null or empty.
	    /// </summary>
	    public string Id {
	        get { return _RFID; }
	        set { _RFID = value; }
	    }

        private int _stopTime;

        public int stopTime {
            get { return _stopTime; }
            set { _stopTime = value; }
        }
		
	}
}
