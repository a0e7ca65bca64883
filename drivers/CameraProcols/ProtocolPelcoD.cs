using System;

namespace Zaltevo.EasyView.Driver.CameraProcols
{
	/// <summary>
	///		Class for the Pelco D PTZ protocol
	/// </summary>
	public class ProtocolPelcoD
	{
		/// <summary>
		/// This is the current frame body: command 1, command 2, pan speed and tilt speed, resent
		/// whole on every tick. Command 1 holds near focus (0x01) and iris (0x06). Command 2 holds
		/// pan/tilt (0x1E), zoom (0x60) and far focus (0x80).
		/// </summary>
		byte[]	Cmd = new byte[4];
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
		///		Contructor to initalize a Pelco D PTZ protocol for spesific Camera
		/// </summary>
		/// <param name="Cam"></param>
		public ProtocolPelcoD( uint Cam )
		{
			timer = new System.Windows.Forms.Timer();
			timer.Stop();
			timer.Tick += new EventHandler(timer_Tick);
			// Only the low byte of Cam is kept, and it is sent as the address unchanged.
			m_CamNo = (byte)Cam;
		}

		/// <summary>
		///		Desturctor
		/// </summary>
		~ProtocolPelcoD()
		{
			timer.Stop();
		}

		/// <summary>
		///		Process the given CMD to Pelco D format and sents it out
		/// </summary>
		/// <param name="Cmd"></param>
		private void SendCmd( byte[] Cmd )
		{
			if ( eventCommandUpdate != null )
			{
				// The Pelco D frame is FF sync, address, four data bytes and checksum, so a 4-byte
				// Cmd gives 7 bytes.
				byte[] NewCmd = new byte[Cmd.Length+3];
				NewCmd[0]=0xFF;				// Sync Code
				NewCmd[1]=m_CamNo;			// Address
				Array.Copy( Cmd, 0, NewCmd, 2, Cmd.Length );	// Copy Data
				NewCmd[NewCmd.Length-1]=0;				// Clear Checksum
				string dta=NewCmd[0].ToString("X2");
				// The checksum is the byte sum, modulo 256, from the address on, with the sync
				// byte left out. Camera 1 with 00 02 20 00 gives 01+00+02+20+00 = 23, sent as
				// "FF010002200023".
				for ( int i=1; i<NewCmd.Length-1; i++)
				{	// Add to Checksum
					NewCmd[NewCmd.Length-1]+=NewCmd[i];
					dta+=NewCmd[i].ToString("X2");
				}
				dta+=NewCmd[NewCmd.Length-1].ToString("X2");
				eventCommandUpdate( dta );
			}
		}

		/// <summary>
		/// The whole current frame is resent, speeds included. NoAction sends nothing.
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e)
		{
			switch ( m_Action )
			{
				case Actions.PanTilt :
					SendCmd( Cmd );
					break;
				case Actions.Zoom :
				case Actions.Focus :
				case Actions.Iris :
					SendCmd( Cmd );
					break;
			}
		}

		private void SetSpeed( byte panSpeed, byte tiltSpeed, byte direction )
		{
			// Stop the timer since we will send a new command or stop pan/tilt
			timer.Stop();
			// Update the current Cmd with direction
			byte[] NewCmd = new byte[Cmd.Length];
			Cmd.CopyTo( NewCmd, 0 );
			int iTemp = NewCmd[1];
			// Clear only the pan/tilt bits 0x1E, so zoom and far-focus bits and command 1 are
			// kept.
			iTemp &= (~0x1E);
			NewCmd[1]=(byte)iTemp;
			NewCmd[1] |=direction;
			// Speeds above 0x3F are clamped, so input 500 gives 125 and then 63.
			if ( panSpeed>0x3F )				// Limit pan speed to max value
				panSpeed=0x3F;
			if ( tiltSpeed>0x3F )				// Limit tilt speed to max value
				tiltSpeed=0x3F;
			NewCmd[2]=panSpeed;				// Set Pan speed
			NewCmd[3]=tiltSpeed;				// Set Tilt speed
			SendCmd( NewCmd );				// Send the command
			NewCmd.CopyTo(Cmd,0);			// Save command as current
			// If command is not stop restart the timer
			if ( NewCmd[1]>0 )
			{
				// Set the current action to pan/tilt
				m_Action=Actions.PanTilt;
				// Only a set bit in command 2 keeps the timer running. Near focus or iris in
				// command 1 alone stops repeating once pan/tilt stops.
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
			byte direction=0;
			byte panSpeed=0;
			byte tiltSpeed=0;
			if ( Pan>0 )
			{
				// The direction bits are right 0x02, left 0x04, up 0x08 and down 0x10. They never
				// overlap, so += acts as OR.
				direction=0x02;										// Right
				// Speed is the magnitude divided by 4, truncated to a byte. 1 to 3 give 0, and
				// 1024 wraps to 0.
				panSpeed=(byte)(Pan/4);										// calculate speed from pan-int value
			}	
			else if ( Pan<0 )
			{
				direction=0x04;										// Left
				panSpeed=(byte)(-Pan/4);									// calculate speed from pan-int value
			}
			if ( Tilt<0 )											// Tilt Down
			{
				direction+=0x10;
				tiltSpeed=(byte)(-Tilt/4);									// calculate speed from tilt-int value
			}
			else if ( Tilt>0 )										// Tilt Up
			{
				direction+=0x08;
				tiltSpeed=(byte)(Tilt/4);									// calculate speed from tilt-int value
			}
			// The speeds are equalised before SetSpeed clamps them. Pan 400 with Tilt 40 gives 100
			// and 10, both raised to 100 and then clamped to 63.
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
			byte[] NewCmd = new byte[Cmd.Length];
			Cmd.CopyTo( NewCmd, 0 );
			int iTemp = NewCmd[1];
			// Only the zoom bits 0x60 are cleared, with wide 0x40 and tele 0x20. Zoom 0 just
			// leaves them clear.
			iTemp &= (~0x60);
			NewCmd[1]=(byte)iTemp;
			if ( Zoom!=0)
			{
				if ( Zoom<0)			// Nagetive : Zoom Wide
					NewCmd[1]|=0x40;
				else if ( Zoom>0)		// Positive : Zoom Tele
					NewCmd[1]|=0x20;
			}

			SendCmd(NewCmd);				// Send the command
			NewCmd.CopyTo(Cmd,0);			// Save command as current

			// If command is not stop restart the timer
			if ( NewCmd[1]>0 )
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
			byte[] NewCmd = new byte[Cmd.Length];
			Cmd.CopyTo( NewCmd, 0 );
			int iTemp;
			// Near focus sits in command 1 and far focus in command 2, so both are cleared.
			iTemp = NewCmd[0] & (~0x01);
			NewCmd[0] = (byte)iTemp;
			iTemp = NewCmd[1] & (~0x80);
			NewCmd[1] = (byte)iTemp;			// Clear direction
			switch( Focus )
			{
				case Zaltevo.EasyView.Enums.enumCamFocus.AUTO :
					// The whole frame is replaced. The timer was stopped above and is not
					// restarted, so a running motion stops repeating while Cmd still holds it.
					NewCmd[0]=0;
					NewCmd[1]=0x2B;
					NewCmd[2]=0;
					NewCmd[3]=0x02;
					SendCmd(NewCmd);			// One-shot extended command: not kept as current, not repeated
					return;
				case Zaltevo.EasyView.Enums.enumCamFocus.NEAR :
					NewCmd[0]|=0x01;			// NEAR Focus
					break;
				case Zaltevo.EasyView.Enums.enumCamFocus.FAR :
					NewCmd[1]|=0x80;			// FAR Focus
					break;
			}
			SendCmd(NewCmd);				// Send the command
			NewCmd.CopyTo(Cmd,0);			// Save command as current

			// If command is not stop restart the timer
			if ( NewCmd[0]>0 || NewCmd[1]>0)
			{
				// Set the current action to Focus
				m_Action=Actions.Focus;
				// Focus repeats while either command byte is non-zero.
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
			byte[] NewCmd = new byte[Cmd.Length];
			Cmd.CopyTo( NewCmd, 0 );
			int iTemp;
			// OPEN and CLOSE then assign command 1 outright, which also drops a near-focus bit.
			iTemp = NewCmd[0] & (~0x06);
			NewCmd[0] = (byte)iTemp;			// Clear direction
			switch( Iris )
			{
				case Zaltevo.EasyView.Enums.enumCamIris.AUTO :
					// As with focus AUTO, the frame is sent once and the timer stays stopped.
					NewCmd[0] = 0;
					NewCmd[1] = 0x2D;
					NewCmd[2] = 0;
					NewCmd[3] = 0x02;
					SendCmd(NewCmd);			// One-shot extended command: not kept as current
					return;
				case Zaltevo.EasyView.Enums.enumCamIris.OPEN :
					NewCmd[0]=0x02;			// Open Iris
					break;
				case Zaltevo.EasyView.Enums.enumCamIris.CLOSE :
					NewCmd[0]=0x04;			// Closed Iris
					break;
			}

			SendCmd(NewCmd);				// Send the command
			NewCmd.CopyTo(Cmd,0);			// Save command as current

			// If command is not stop restart the timer
			if ( NewCmd[0]>0 )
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
			byte[] NewCmd=new byte[4];
			switch (MenuItem)
			{
				case Enums.enumCamMenu.OPEN:
				case Enums.enumCamMenu.ENTER:
					// Open and Enter give 00 07 00 4D, the same frame as Preset with Guard and Pos
					// 0x4D.
					NewCmd[0]=0;
					NewCmd[1]=0x07;
					NewCmd[2]=0x00;
					NewCmd[3]=0x4d;
					break;
				case Enums.enumCamMenu.CLOSE:
					NewCmd[0]=0;
					NewCmd[1]=0x05;
					NewCmd[2]=0x00;
					NewCmd[3]=0x4d;
					break;
				// Moves are a pulse of speed 125, clamped to 63, followed by a stop. They return,
				// so the final SendCmd runs only for Open, Enter and Close.
				case Enums.enumCamMenu.UP:
					PanTilt(0,500);
					PanTilt(0,0);
					return;
				case Enums.enumCamMenu.DOWN:
					PanTilt(0,-500);
					PanTilt(0,0);
					return;
				case Enums.enumCamMenu.RIGHT:
					PanTilt(500,0);
					PanTilt(0,0);
					return;
				case Enums.enumCamMenu.LEFT:
					PanTilt(-500,0);
					PanTilt(0,0);
					return;
				default:
					PanTilt(0,0);
					return;
			}
			SendCmd(NewCmd);
		}

		/// <summary>
		///		Auto scan
		/// </summary>
		/// <param name="speed">Speed</param>
		public void AutoPan(byte speed)
		{
		}

		/// <summary>
		///		Set the Camera limit 
		/// </summary>
		/// <param name="limit">Limit Left's value</param>
		public void SetLimit(Enums.enumCamLimit limit)
		{
		}

		/// <summary>
		///		Toogle the back light
		/// </summary>
		public void ToogleBackLight()
		{
		}

		/// <summary>
		///		Set a preset or go to a preset
		/// </summary>
		/// <param name="CamPosition">Preset, Guard or Pattern</param>
		/// <param name="Pos">Number</param>
		public void Preset(Enums.enumCamPosition CamPosition, uint Pos)
		{
			// Pos is cut to its low byte, and an unlisted position sends four zero bytes.
			byte[] NewCmd=new byte[4];
			switch ( CamPosition)
			{
				case Enums.enumCamPosition.Preset:			// Set Preset
					NewCmd[0]=0;
					NewCmd[1]=0x03;
					NewCmd[2]=0x00;
					NewCmd[3]=(byte)(Pos);
					break;
				case Enums.enumCamPosition.Guard:			// Go to Position
					NewCmd[0]=0;
					NewCmd[1]=0x07;
					NewCmd[2]=0x00;
					NewCmd[3]=(byte)(Pos);
					break;
				case Enums.enumCamPosition.Pattern:		// Run Pattern
					NewCmd[0]=0;
					NewCmd[1]=0x23;
					NewCmd[2]=0x00;
					NewCmd[3]=0x00;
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
		}

		/// <summary>
		///		Turn BackLight On/Off
		/// </summary>
		/// <param name="OnOff">true On, false Off</param>
		public void BackLight( bool OnOff )
		{
			byte[] NewCmd=new byte[4];
			if ( OnOff )
			{
				NewCmd[0]=0;
				// Extended command 0x31 is sent with data 1 for on and 2 for off.
				NewCmd[1]=0x31;
				NewCmd[2]=0;
				NewCmd[3]=0x1;
			}
			else
			{
				NewCmd[0]=0;
				NewCmd[1]=0x31;
				NewCmd[2]=0;
				NewCmd[3]=0x2;
			}
			SendCmd( NewCmd );
		}

	}
}
