using System;

namespace Zaltevo.EasyView.Driver.CameraProcols
{
	/// <summary>
	///		Class for the ERNA PTZ protocol
	/// </summary>
	public class ProtocolERNA
	{
		/// <summary>
		/// CmdDir is the last direction frame and is resent on every tick. Byte 1 packs pan/tilt
		/// (low nibble), zoom (0x30) and focus (0xC0), and byte 2 holds iris (0x03). Each command
		/// clears only its own bits, so other motions stay set.
		/// </summary>
		byte[]	CmdDir = new byte[] { 0x01, 0, 0 };
		byte[]	CmdSpeed = new byte[] { 0x0E, 0, 0 };
		byte[]	Cmd = new byte[3];
		enum Actions { NoAction, PanTilt, Zoom, Focus, Iris };
		/// <summary>
		///		Call back to sent byte array to PTZ in ascii format with no spaces.
		/// </summary>
		public delegate void delegateCommandUpdate( string Cmd );

		/// <summary>
		///		Event to update the PTZ panel with the current command
		/// </summary>
		public event delegateCommandUpdate eventCommandUpdate;

		byte	m_CamNo;
		System.Windows.Forms.Timer timer;
		Actions m_Action;
		
		/// <summary>
		///		Contructor to initalize a ERNA PTZ protocol for spesific Camera
		/// </summary>
		/// <param name="Cam"></param>
		public ProtocolERNA( uint Cam )
		{
			// A Windows Forms timer raises Tick on the thread running the message loop, so repeats
			// only happen while that loop is pumping.
			timer = new System.Windows.Forms.Timer();
			timer.Stop();
			timer.Tick += new EventHandler(timer_Tick);
			// Only the low byte of Cam is kept. SendCmd sends it minus one, so camera 1 goes out
			// as address 0 and camera 0 wraps to 0xFF.
			m_CamNo = (byte)Cam;
		}

		/// <summary>
		///		Desturctor
		/// </summary>
		~ProtocolERNA()
		{
			timer.Stop();
		}

		/// <summary>
		///		Process the given CMD to ERNA format and sents it out
		/// </summary>
		/// <param name="Cmd">Command bytes holding function and direction</param>
		private void SendCmd( byte[] Cmd )
		{
			// With no subscriber nothing is built or sent, though the timer still ticks.
			if ( eventCommandUpdate != null )
			{
				// The frame is sync, address, data and checksum, so it is Cmd.Length + 3 bytes.
				byte[] NewCmd = new byte[Cmd.Length+3];
				NewCmd[0]=0x02;												// Sync Code
				NewCmd[1]=(byte)(m_CamNo-1);										// Address							
				Array.Copy( Cmd, 0, NewCmd, 2, Cmd.Length );	// Copy Data
				NewCmd[NewCmd.Length-1]=0;										// Clear Checksum
				string dta="";
				// The checksum is the byte sum, modulo 256, of every earlier byte including the
				// sync code. Camera 1 with data 01 05 00 gives 02+00+01+05+00 = 08, sent as
				// "020001050008".
				for ( int i=0; i<NewCmd.Length-1; i++)
				{	// Add to Checksum
					NewCmd[NewCmd.Length-1]+=NewCmd[i];
					dta+=NewCmd[i].ToString("X2");
				}
				dta+=NewCmd[NewCmd.Length-1].ToString("X2");
				eventCommandUpdate( dta );
			}
		}

		/// <summary>
		/// Every action resends CmdDir unchanged. The speed frame is not repeated, and NoAction
		/// sends nothing.
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e)
		{
			switch ( m_Action )
			{
				case Actions.PanTilt :
					SendCmd( CmdDir );
					break;
				case Actions.Zoom :
				case Actions.Focus :
				case Actions.Iris :
					SendCmd( CmdDir );
					break;
			}
		}

		private void SetSpeed( byte panSpeed, byte tiltSpeed, byte direction )
		{
			// Stop the timer since we will send a new command or stop pan/tilt
			timer.Stop();
			// Update the current Cmd with direction
			byte[] NewCmd = new byte[3];
			// Start from the saved frame so zoom, focus and iris bits survive a pan/tilt change.
			CmdDir.CopyTo( NewCmd, 0 );
			NewCmd[0]=0x01;					// CMD
			int iTemp = NewCmd[1];
			// Clear only the pan/tilt nibble before the new direction is OR-ed in.
			iTemp &= (~0x0F);
			NewCmd[1]=(byte)iTemp;
			NewCmd[1] |=direction;
			SendCmd( NewCmd );				// Send the command
			NewCmd.CopyTo(CmdDir,0);			// Save command as current
			// The speed frame goes out after the direction frame, and both are kept as current.
			byte[] SpeedCmd = new byte[3]{ 14, panSpeed, tiltSpeed };
			SendCmd( SpeedCmd );				// Send the command
			SpeedCmd.CopyTo(CmdSpeed,0);			// Save command as current
			// If command is not stop restart the timer
			if ( NewCmd[1]>0 || NewCmd[2]>0 )
			{
				// Set the current action to pan/tilt
				m_Action=Actions.PanTilt;
				// The timer runs on while any bit in byte 1 or 2 is set, so an active zoom, focus
				// or iris keeps repeating under PanTilt after pan/tilt stops.
				timer.Interval = 500;
				timer.Start();
			}
		}
		/// <summary>
		///		Send Command to Pan/Tilt PTZ to spesified camera address
		/// </summary>
		/// <param name="Pan">Pan speed an direction - Negative is left, Positive is right</param>
		/// <param name="Tilt">Tilt speed an direction - Negative is down, Positive is up</param>
		public void PanTilt(int Pan,int Tilt)
		{
			// The direction bits are right 0x01, left 0x02, up 0x04 and down 0x08. Pan and tilt
			// bits never overlap, so += acts as OR.
			byte direction=0;
			byte panSpeed=0;
			byte tiltSpeed=0;
			if ( Pan>0 )
			{
				direction=0x01;										// Right
				// Speed is the magnitude divided by 4, truncated to a byte. 500 gives 125, 1 to 3
				// give 0 with the direction bit still set, and 1024 wraps to 0.
				panSpeed=(byte)(Pan/4);										// calculate speed from pan-int value
			}	
			else if ( Pan<0 )
			{
				direction=0x02;										// Left
				panSpeed=(byte)(-Pan/4);									// calculate speed from pan-int value
			}
			if ( Tilt<0 )											// Tilt Down
			{
				direction+=0x08;
				tiltSpeed=(byte)(-Tilt/4);									// calculate speed from tilt-int value
			}
			else if ( Tilt>0 )										// Tilt Up
			{
				direction+=0x04;
				tiltSpeed=(byte)(Tilt/4);									// calculate speed from tilt-int value
			}
			// Pan 400 with Tilt -100 gives speeds 100 and 25, both raised to 100, with direction
			// 0x09.
			if ( panSpeed>0 && tiltSpeed>0 )
			{													// Want same speed on Pan and Tilt at all time since it is faster
				if ( panSpeed>tiltSpeed)
					tiltSpeed=panSpeed;
				else
					panSpeed=tiltSpeed;
			}
			SetSpeed( panSpeed, tiltSpeed, direction );
		}

		/// <summary>
		///		Send Command to Zoom PTZ to spesified camera address
		/// </summary>
		/// <param name="Zoom">Zoom direction, Vaild Values are 0,1,-1  (0 = Stop, 1 = Zoom in, -1 = Zoom out)</param>
		public void Zoom(int Zoom)
		{
			timer.Stop();
			// Update the current Cmd with direction
			byte[] NewCmd = new byte[3];
			// Only the zoom bits 0x30 are cleared, with wide 0x10 and tele 0x20. Zoom 0 just
			// leaves them clear.
			CmdDir.CopyTo( NewCmd, 0 );
			NewCmd[0]=0x01;	// CMD
			int iTemp = NewCmd[1];
			iTemp &= (~0x30);
			NewCmd[1]=(byte)iTemp;
			if ( Zoom!=0)
			{
				if ( Zoom<0)			// Nagetive : Zoom Wide
					NewCmd[1]|=0x10;
				else if ( Zoom>0)		// Positive : Zoom Tele
					NewCmd[1]|=0x20;
			}

			SendCmd(NewCmd);				// Send the command
			NewCmd.CopyTo(CmdDir,0);			// Save command as current

			// If command is not stop restart the timer
			if ( NewCmd[1]>0 || NewCmd[2]>0 )
			{
				// Set the current action to zoom
				m_Action=Actions.Zoom;
				timer.Interval = 500;
				timer.Start();
			}
		}

		/// <summary>
		///		Send Command to Focus PTZ to spesified camera address
		/// </summary>
		/// <param name="Focus">
		///		Focus direction, Vaild Values are enumCamFocus.STOP, 
		///		enumCamFocus.NEAR, enumCamFocus.FAR, or enumCamFocus.AUTO
		///		( STOP = Stop focus, NEAR Focus to close object, FAR = Focus to far object, AUTO)
		/// </param>
		public void Focus(Enums.enumCamFocus Focus)
		{
			timer.Stop();
			// Update the current Cmd with direction
			byte[] NewCmd = new byte[3];
			CmdDir.CopyTo( NewCmd, 0 );
			NewCmd[0]=0x01;					// CMD
			int iTemp = NewCmd[1];
			// STOP, or any unlisted value, leaves the 0xC0 bits clear.
			iTemp &= (~0xC0);
			NewCmd[1]=(byte)iTemp;			// Clear direction

			switch( Focus )
			{
				case Zaltevo.EasyView.Enums.enumCamFocus.AUTO :
					NewCmd[1] |= 0xC0;		// AUTO Focus
					break;
				case Zaltevo.EasyView.Enums.enumCamFocus.NEAR :
					NewCmd[1] |= 0x80;			// NEAR Focus
					break;
				case Zaltevo.EasyView.Enums.enumCamFocus.FAR :
					NewCmd[1] |= 0x40;		// FAR Focus
					break;
			}
			SendCmd( NewCmd );				// Send the command
			NewCmd.CopyTo(CmdDir,0);			// Save command as current

			// If command is not stop restart the timer
			if ( NewCmd[1]>0 || NewCmd[2]>0 )
			{
				// Set the current action to Focus
				m_Action=Actions.Focus;
				timer.Interval = 300;
				timer.Start();
			}
		}

		/// <summary>
		///		Send Command to Iris of the PTZ to spesified camera address
		/// </summary>
		/// <param name="Iris">
		///		Iris direction, Vaild Values are enumCamIris.STOP, 
		///		enumCamIris.OPEN, enumCamIris.CLOSE, or enumCamIris.AUTO
		///		( STOP = Stop focus, OPEN Open iris, CLOSE = Close iris, AUTO Auto Iris)
		/// </param>
		public void Iris(Enums.enumCamIris Iris)
		{
			timer.Stop();
			// Update the current Cmd with direction
			byte[] NewCmd = new byte[3];
			CmdDir.CopyTo( NewCmd, 0 );
			NewCmd[0]=0x01;					// CMD
			int iTemp = NewCmd[2];
			// STOP clears only the two low bits of byte 2, while AUTO, OPEN and CLOSE overwrite
			// the whole byte.
			iTemp &= (~0x03);
			NewCmd[2]=(byte)iTemp;			// Clear direction

			switch( Iris )
			{
				case Zaltevo.EasyView.Enums.enumCamIris.AUTO :
					NewCmd[2]=0x03;			// Auto Iris
					break;
				case Zaltevo.EasyView.Enums.enumCamIris.OPEN :
					NewCmd[2]=0x02;			// Open Iris
					break;
				case Zaltevo.EasyView.Enums.enumCamIris.CLOSE :
					NewCmd[2]=0x01;			// Closed Iris
					break;
			}

			SendCmd(NewCmd);				// Send the command
			NewCmd.CopyTo(CmdDir,0);			// Save command as current

			// If command is not stop restart the timer
			if ( NewCmd[1]>0 || NewCmd[2]>0 )
			{
				// Set the current action to Iris
				m_Action=Actions.Iris;
				timer.Interval = 300;
				timer.Start();
			}
		}

		/// <summary>
		///		Used to navigate the camera menu (OSD)
		/// </summary>
		/// <param name="MenuItem">The Action to be performed in the menu</param>
		public void Menu(Enums.enumCamMenu MenuItem)
		{
			byte[] NewCmd;
			switch (MenuItem)
			{
				// Open and Enter share one frame. Its 05 80 equals Preset with Pos 0x80, and
				// Close's 02 80 equals Guard with Pos 0x80.
				case Enums.enumCamMenu.OPEN:
				case Enums.enumCamMenu.ENTER:
					NewCmd=new byte[2];
					NewCmd[0]=0x05;
					NewCmd[1]=0x80;
					SendCmd(NewCmd);					
					break;
				case Enums.enumCamMenu.CLOSE:
					NewCmd=new byte[2];
					NewCmd[0]=0x02;
					NewCmd[1]=0x80;
					SendCmd(NewCmd);
					break;
				case Enums.enumCamMenu.BACK:
					NewCmd=new byte[2];
					NewCmd[0]=0x04;
					NewCmd[1]=0x00;
					SendCmd(NewCmd);
					break;
				// Menu moves are a pulse of input 500 (speed 125) followed at once by a stop, so
				// nothing keeps repeating unless other bits are set.
				case Enums.enumCamMenu.UP:
					PanTilt(0,500);
					PanTilt(0,0);
					break;
				case Enums.enumCamMenu.DOWN:
					PanTilt(0,-500);
					PanTilt(0,0);
					break;
				case Enums.enumCamMenu.RIGHT:
					PanTilt(-500,0);
					PanTilt(0,0);
					break;
				case Enums.enumCamMenu.LEFT:
					PanTilt(500,0);
					PanTilt(0,0);
					break;
				default:
					PanTilt(0,0);
					break;
			}
		}

		/// <summary>
		///		Auto scan
		/// </summary>
		/// <param name="speed">Speed</param>
		public void AutoPan(byte speed)
		{
			// Two frames go out in order, the speed setting first and then the start of auto pan
			// index 0.
			byte[] NewCmd=new byte[3];
			NewCmd[0]=0x0F;
			NewCmd[1]=0x01;
			NewCmd[2]=speed;
			SendCmd(NewCmd);
			NewCmd[1]=0x03;			// start auto pan
			NewCmd[2]=0;			// Auto Pan index
			SendCmd(NewCmd);
		}

		/// <summary>
		///		Set the Camera limit 
		/// </summary>
		/// <param name="limit">Limit Left's value</param>
		public void SetLimit(Enums.enumCamLimit limit)
		{
			byte[] NewCmd=new byte[3];
			NewCmd[0]=0x0F;
			NewCmd[1]=0x02;
			// The enum's numeric value plus one is sent, so value 0 goes out as 1.
			NewCmd[2]=(byte)((int)limit+1);
			SendCmd(NewCmd);
		}

		/// <summary>
		///		Toogle the back light
		/// </summary>
		public void ToogleBackLight()
		{
			byte[] NewCmd=new byte[3];
			NewCmd[0]=0x10;
			NewCmd[1]=0x06;
			SendCmd(NewCmd);
		}

		/// <summary>
		///		Set a preset or go to a preset
		/// </summary>
		/// <param name="CamPosition">Preset, Guard or Pattern</param>
		/// <param name="Pos">Number</param>
		public void Preset(Enums.enumCamPosition CamPosition, uint Pos)
		{
			// Pos is cut to its low byte, and an unlisted position sends 00 00. The Preset (05)
			// and Guard (02) frames equal DayNight's when Pos is 0x74.
			byte[] NewCmd=new byte[2];
			switch ( CamPosition)
			{
				case Enums.enumCamPosition.Preset:			// Set Preset
					NewCmd[0]=0x05;
					NewCmd[1]=(byte)Pos;
					break;
				case Enums.enumCamPosition.Guard:			// Go to Position
					NewCmd[0]=0x02;
					NewCmd[1]=(byte)Pos;
					break;
				case Enums.enumCamPosition.Pattern:		// Run Pattern
					NewCmd[0]=0x03;
					NewCmd[1]=0x00;
					break;
			}
			SendCmd(NewCmd);		
		}

		/// <summary>
		///		CAMERA day/night function(Vaild for cameras with day/night support)
		/// </summary>
		/// <param name="DNA">Day, Night or Auto</param>
		public void DayNight(Enums.enumCamDayNight DNA)
		{
			byte[] NewCmd=new byte[2];
			// Only Day and Night send a frame. Any other value, Auto included, sends nothing.
			switch ( DNA )
			{
				case Enums.enumCamDayNight.Day:
					NewCmd[0]=0x02;
					NewCmd[1]=0x74;
					SendCmd(NewCmd);					
					break;
				case Enums.enumCamDayNight.Night:
					NewCmd[0]=0x05;
					NewCmd[1]=0x74;
					SendCmd(NewCmd);					
					break;
			}
		}

		/// <summary>
		///		Turn BackLight On/Off
		/// </summary>
		/// <param name="OnOff">true On, false Off</param>
		public void BackLight( bool OnOff )
		{
			ToogleBackLight();
		}

	}
}
