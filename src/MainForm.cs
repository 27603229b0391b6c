/*
 * Discovers devices over UDP multicast and shows one button per device; clicking a button opens
 * that device in the default browser or through a generated JNLP file. The constructor first runs
 * mainProc. It joins the multicast group on one socket shared by an mcSVR and an mcCLT instance,
 * reads the local host and IP from the client, stops the client, and copies the server's count and
 * list of colon-separated address, name and version entries. After the designer controls exist,
 * addNASBtn turns the entries into buttons whose Name is their index. AddComponent lays those
 * buttons out in a table with a status line below. Connect_Click maps a button's index back to the
 * parallel ipVers and ipIndexes arrays to choose how to launch.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;

namespace QL2
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Host name and IP of this machine as reported by the client, shown in the Lhost and Lip
		/// labels.
		/// </summary>
		private string myIpaddr;
		private string myHostname;
		/// <summary>
		/// One button per discovered entry; its Name is its index into ipIndexes and ipVers, which
		/// Connect_Click parses back.
		/// </summary>
		private Button[] ipnamesBt;
		private int xBtn;
		private int yBtn;
		private int nases_cnt;
		private bool fndNAS;
		/// <summary>
		/// Entries have the form "address:name:version"; only the first nases_cnt are read.
		/// </summary>
		private string[] ipTables;
		private string[] ipIndexes;
		/// <summary>
		/// Parallel to ipIndexes: 2 selects the browser launch on port 3000, 1 selects the JNLP
		/// launch.
		/// </summary>
		private int[] ipVers;
		/// <summary>
		/// Overwritten for each entry in addNASBtn, so after the loop these hold only the last
		/// entry.
		/// </summary>
		private string connectIP;
		private string connectName;
		private mcCLT dataClt;
		private mcSVR dataSvr;
		//multi-cast IP port env.
		private IPAddress ia;
		/// <summary>
		/// One UDP socket, bound and joined to the group, is handed to both the server and the
		/// client.
		/// </summary>
		private Socket ms;
		private IPEndPoint iep;
		private IPEndPoint multiep;
		
		private string qver = " 1.5.0.0";
		private string MCAST_ADDR = "228.8.8.20";
		private int MCAST_PORT = 6789;
		/// <summary>
		/// Grid limits for the device buttons; RowCount keeps MAX_ROWS only when the count is a
		/// multiple of MAX_COLS_PER_ROW (see AddComponent).
		/// </summary>
		private int MAX_COLS_PER_ROW = 3;
		private int MAX_ROWS = 7;
		
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button rescan_button;
        private System.Windows.Forms.Label Top_label1;
        private System.Windows.Forms.Label Lip_label;
        private System.Windows.Forms.Label Lip_Content;
        private System.Windows.Forms.Label Lhost_label;
        private System.Windows.Forms.Label Lhost_Content;
		
		
		
        public MainForm()
		{
			// Discovery runs before the controls exist so nases_cnt and ipTables are ready when
			// the buttons are built.
			mainProc();
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			
			// Must follow InitializeComponent, because AddComponent adds to this.Controls and the
			// labels set below are only created there.
			addNASBtn(fndNAS);
			AddComponent(ipnamesBt, nases_cnt);
			//show ip and host name
			Lhost_Content.Text = myHostname;
			Lip_Content.Text = myIpaddr;
			
			this.Text = this.Text + qver;
		}
		
        public void mainProc(){
			
			// Order matters: the socket must be bound and joined before both endpoints get it, and
			// the host data is read from the client before it is terminated.
			buildMultiCastEnv();
			startServer();
			startClients();
			getLocalIpHost();
			
			dataClt.Terminate();
			// A count of zero leaves fndNAS false and ipTables unset, so addNASBtn builds empty
			// arrays and no buttons.
			nases_cnt = dataSvr.IPSCnt;
			if(nases_cnt > 0){
				catchIPList();
				fndNAS = true;
			}else
				fndNAS = false;
        }
        
        
        private void buildMultiCastEnv(){
			multiep = new IPEndPoint (IPAddress.Parse(MCAST_ADDR), MCAST_PORT);
			ia = IPAddress.Parse(MCAST_ADDR);
			ms  = new Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
			iep = new IPEndPoint (IPAddress.Any, MCAST_PORT);
			ms.Bind(iep);
			ms.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(ia));
		}
		
		private void startServer(){
			dataSvr = new mcSVR(multiep, iep, ms);
			dataSvr.svrStart();
		}
		
		private void startClients(){
			dataClt = new mcCLT(multiep, iep, ms);
			dataClt.cltStart();
		}
		
		private void getLocalIpHost(){
			myHostname = dataClt.HostName;
			myIpaddr = dataClt.IpAddr;
		}
		
		private void catchIPList(){
			// ipTables is the server's own array; addNASBtn reads the first nases_cnt entries of it.
			ipTables = dataSvr.IPS;
		}
       	
       	private void addNASBtn(bool bl){
			// Arrays are sized even when bl is false, so with no devices they are empty and
			// AddComponent adds nothing.
			ipIndexes = new string[nases_cnt];
			ipVers = new int[nases_cnt];
			ipnamesBt = new Button[nases_cnt];
			int ck, cl;
			string tempStr, tempV;
            Assembly assembly1 = Assembly.GetExecutingAssembly();
			String resourceName1 = "QL2.tdev.png";
			String resourceName2 = "QL2.tdev-2.png";
			// Both icons are loaded from embedded resources on every call, including when no
			// device was found.
			Stream imageStream1 = assembly1.GetManifestResourceStream(resourceName1);
			Image iconimg1 = Image.FromStream(imageStream1);
			Stream imageStream2 = assembly1.GetManifestResourceStream(resourceName2);
			Image iconimg2 = Image.FromStream(imageStream2);
			if(bl){//search nas and show button
				
				for(int i = 0; i < nases_cnt; i++){
					ck = ipTables[i].IndexOf(":");
					connectIP = ipTables[i].Substring(0, ck);
					cl = ipTables[i].IndexOf(":",ck+1);
					connectName = ipTables[i].Substring(ck+1, cl-ck-1);
					tempV = ipTables[i].Substring(cl+1);
					ipIndexes[i] = connectIP;
					tempStr = connectIP +"\n"+  connectName;
					ipnamesBt[i] = new Button();
					// Any version text other than "2" is treated as version 1.
					if(tempV.Equals("2")){
						ipVers[i] = 2;
						ipnamesBt[i].Image = iconimg2;
					}else{
						ipVers[i] = 1;
						ipnamesBt[i].Image = iconimg1;
					}
					// Each button is the icon size plus 120 pixels of width for the two-line
					// address and name text, and 10 pixels of height.
					xBtn = ipnamesBt[i].Image.Width + 120;
					yBtn = ipnamesBt[i].Image.Height + 10;
					ipnamesBt[i].Size = new System.Drawing.Size(xBtn, yBtn);
					ipnamesBt[i].ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
					ipnamesBt[i].Text = tempStr;
					ipnamesBt[i].TextAlign = System.Drawing.ContentAlignment.MiddleRight;
					// The index stored as Name is how Connect_Click finds this device's address
					// and version.
					ipnamesBt[i].Name = Convert.ToString(i);
					ipnamesBt[i].Click += new EventHandler(this.Connect_Click);
				}
			}
       	}
       	
		protected override void Dispose( bool disposing )
		{
			// Managed components are disposed only on the Dispose() path; the finalizer path goes
			// straight to the base.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.rescan_button = new System.Windows.Forms.Button();
            this.Top_label1 = new System.Windows.Forms.Label();
            this.Lip_label = new System.Windows.Forms.Label();
            this.Lip_Content = new System.Windows.Forms.Label();
            this.Lhost_label = new System.Windows.Forms.Label();
            this.Lhost_Content = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // rescan_button
            // 
            this.rescan_button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.rescan_button.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rescan_button.Location = new System.Drawing.Point(198, 50);
            this.rescan_button.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.rescan_button.Name = "rescan_button";
            this.rescan_button.Size = new System.Drawing.Size(142, 35);
            this.rescan_button.TabIndex = 0;
            this.rescan_button.Text = "Discover Network";
            this.rescan_button.UseVisualStyleBackColor = true;
            this.rescan_button.Enabled = false;
            
            // 
            // Top_label1
            // 
            this.Top_label1.AutoSize = true;
            this.Top_label1.Font = new System.Drawing.Font("Arial", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Top_label1.Location = new System.Drawing.Point(2, 9);
            this.Top_label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Top_label1.Name = "Top_label1";
            this.Top_label1.Size = new System.Drawing.Size(306, 29);
            this.Top_label1.TabIndex = 2;
            this.Top_label1.Text = "NAS Quick Finding Utility";
            // 
            // Lip_label
            // 
            this.Lip_label.AutoSize = true;
            this.Lip_label.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Lip_label.Location = new System.Drawing.Point(4, 68);
            this.Lip_label.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Lip_label.Name = "Lip_label";
            this.Lip_label.Size = new System.Drawing.Size(29, 17);
            this.Lip_label.TabIndex = 3;
            this.Lip_label.Text = "IP :";
            // 
            // Lip_Content
            // 
            this.Lip_Content.AutoSize = true;
            this.Lip_Content.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Lip_Content.Location = new System.Drawing.Point(53, 68);
            this.Lip_Content.Name = "Lip_Content";
            this.Lip_Content.Size = new System.Drawing.Size(52, 17);
            this.Lip_Content.TabIndex = 6;
            this.Lip_Content.Text = " ";
            // 
            // Lhost_label
            // 
            this.Lhost_label.AutoSize = true;
            this.Lhost_label.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Lhost_label.Location = new System.Drawing.Point(4, 50);
            this.Lhost_label.Name = "Lhost_label";
            this.Lhost_label.Size = new System.Drawing.Size(50, 17);
            this.Lhost_label.TabIndex = 7;
            this.Lhost_label.Text = "Host : ";
            // 
            // Lhost_Content
            // 
            this.Lhost_Content.AutoSize = true;
            this.Lhost_Content.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Lhost_Content.Location = new System.Drawing.Point(53, 50);
            this.Lhost_Content.Name = "Lhost_Content";
            this.Lhost_Content.Size = new System.Drawing.Size(0, 17);
            this.Lhost_Content.TabIndex = 8;
            this.Lhost_Content.Text = " ";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(353, 220);
            this.Controls.Add(this.Lhost_Content);
            this.Controls.Add(this.Lhost_label);
            this.Controls.Add(this.Lip_Content);
            this.Controls.Add(this.Lip_label);
            this.Controls.Add(this.Top_label1);
            this.Controls.Add(this.rescan_button);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "QL2 ";
            this.ResumeLayout(false);
            this.PerformLayout();
		}
		#endregion
		
		private TableLayoutPanel nasbtn_tablelayoutpanel;
		private Label status_label;
		private TextBox status_textbox;
		
		private void AddComponent(Button[] ipBt, int cnt){
			int tcount = MAX_COLS_PER_ROW;
			int trcount = MAX_ROWS;
			
			this.nasbtn_tablelayoutpanel = new TableLayoutPanel();
			this.status_label = new System.Windows.Forms.Label();
			this.status_textbox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			
			//button table controller (table layout panel)
			//button arrangement
			this.nasbtn_tablelayoutpanel.AutoSize = true;
			this.nasbtn_tablelayoutpanel.Location = new System.Drawing.Point(7, 100);
			this.nasbtn_tablelayoutpanel.Name = "mch_tablelayoutpanel";
			this.nasbtn_tablelayoutpanel.TabIndex = 9;
	        // Worked: cnt = 5 gives 5 % 3 = 2, so 2 rows, and 5 / 3 = 1 > 0, so 3 columns; cnt = 2
	        // gives 1 row and 2 columns; cnt = 6 leaves 7 rows and 3 columns.
	        if(cnt % MAX_COLS_PER_ROW != 0){
				trcount = (cnt / MAX_COLS_PER_ROW) + 1;
	        }
			if((cnt / MAX_COLS_PER_ROW) > 0){
				tcount = MAX_COLS_PER_ROW;
			}else{
				tcount = cnt;
			}
			this.nasbtn_tablelayoutpanel.ColumnCount = tcount;
			this.nasbtn_tablelayoutpanel.RowCount = trcount;
			for(int i = 0; i < cnt; i++){
				// Added without a cell position, so the panel fills its cells in order.
				nasbtn_tablelayoutpanel.Controls.Add(ipBt[i]);
			}
			this.Controls.Add(this.nasbtn_tablelayoutpanel);
			
			//status_label
			int tn = this.nasbtn_tablelayoutpanel.Location.Y;
			// Layout is suspended, so the larger of the current and preferred height places the
			// status line below the buttons: a top of 100 and a 200-pixel panel put it at 310.
			int tm = Math.Max(this.nasbtn_tablelayoutpanel.Height, this.nasbtn_tablelayoutpanel.PreferredSize.Height);
			int tBPadding = 10;
			int height_start = 0;
			height_start = tn + tm + tBPadding;
			this.status_label.AutoSize = true;
			this.status_label.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.status_label.Location = new System.Drawing.Point(4, height_start);
			this.status_label.Name = "status_label";
			this.status_label.Size = new System.Drawing.Size(62, 17);
			this.status_label.TabIndex = 10;
			this.status_label.Text = "Status : ";
			// 
			// status_textbox
			// 
			this.status_textbox.BackColor = System.Drawing.SystemColors.Control;
			this.status_textbox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.status_textbox.Font = new System.Drawing.Font("Arial", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.status_textbox.Location = new System.Drawing.Point(70, height_start);
			this.status_textbox.Name = "status_textbox";
			this.status_textbox.Size = new System.Drawing.Size(271, 17);
			this.status_textbox.TabIndex = 11;
			
			this.Controls.Add(this.status_label);
			this.Controls.Add(this.status_textbox);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		
		//action action
		void Connect_Click(object sender, EventArgs e){
			// Device buttons carry their index as Name; the designer button is named
			// "rescan_button".
			string sendName = ((Button)sender).Name;
			int index;
			if(sendName.Equals("rescan_button",StringComparison.OrdinalIgnoreCase)){
				// 99 marks the rescan path so the array lookup below is skipped.
				index = 99;//magic number
				rescan_net();
			}else
				index = Int32.Parse(sendName);
			
			// The sender's name is shown first; runConnToNAS replaces it with the connect or error
			// message.
			status_textbox.Text = sendName;
			if(index == 99)return;
			runConnToNAS(ipVers[index], ipIndexes[index]);
		}
		
		//run other side web utility
		
		
		void runConnToNAS(int v, string cip){
			string url = null;
			string str2 = "http://";
			string jPort = "3000";//according to project matrix
			IPAddress nasAddr;
			// Only an IPv4 address is accepted, and ToString normalizes it before it goes into the
			// URL or the JNLP codebase.
			if(!IPAddress.TryParse(cip, out nasAddr) || nasAddr.AddressFamily != AddressFamily.InterNetwork){
				status_textbox.Text = "Invalid address " + cip;
				return;
			}
			cip = nasAddr.ToString();
			// ipVers only holds 1 or 2 from addNASBtn, so one branch always sets url.
			if(v == 2){
				//rocket launcher
				url = str2 + cip;//add header 
				url += ":";
				url += jPort;
			}else if(v == 1){
				//jnlp only
				url = v1_buildStr(cip);
			}
			Console.WriteLine(url);
			
			status_textbox.Text = "Connect to "+ cip;
			//launch web browser 
			try
			{
			    // Process.Start hands the URL or the .jnlp file name to the shell, which opens the
			    // default browser or the file's associated program.
			    Process.Start(url);
			}
			catch (System.ComponentModel.Win32Exception noBrowser)
			{
			    // Only this error code shows a message; other Win32 errors are caught without one.
			    if (noBrowser.ErrorCode == -2147467259)
			        MessageBox.Show(noBrowser.Message);        
			}
			catch (System.Exception other)
			{
			    MessageBox.Show(other.Message);
			}
		}
		
		private string v1_buildStr(string lip){
			// The name is relative, so the file is written to and opened from the current working
			// directory.
			string launchJNLP = "proNAS.jnlp";
			FileInfo fa = new FileInfo(launchJNLP);
			//string of jnlp
			StringBuilder str1 = new StringBuilder();
			StringBuilder str2 = new StringBuilder();
			StringBuilder str3 = new StringBuilder();
			StringBuilder str4 = new StringBuilder();
			StringBuilder str5 = new StringBuilder();
			StringBuilder str6 = new StringBuilder();
			//delete old jnlp
			if(fa.Exists){
				fa.Delete();
			}
			
			// The codebase points at the device's web root, so the relative jar and icon paths
			// below resolve on the device.
			str1.Append("<jnlp spec=\"1.0+\" codebase=\"http://");
			str1.Append(lip);
			str1.Append("/\" href=\"");
			str1.Append(launchJNLP);
			str1.Append("\">\n");
			
			str2.Append("<information>\n<title>proNAS v1.1</title>\n");
			str2.Append("<vendor>Cylerix Technology Corp.</vendor>\n");
			str2.Append("<homepage href=\"http://www.vendor.example/\" />\n");
			str2.Append("<icon href=\"image/pronas_logo64.jpg\" width=\"32\" heigth=\"32\" />\n");
			str2.Append("<description kind=\"short\">test v1.0</description>\n");
			str2.Append("</information>\n");
			
			str3.Append("<security>\n<all-permissions />\n</security>\n");
			
			str4.Append("<resources>\n<j2se version=\"1.4+\" max-heap-size=\"96m\" />\n<jar href=\"lib/sroot.jar\" main=\"true\" />\n<jar href=\"lib/sjnlp.jar\" />\n");
			str4.Append("<jar href=\"lib/sjdom.jar\" />\n<!--jar href=\"lib/sintegrator.jar\"/-->\n</resources>\n");
			str4.Append("<resources os=\"Mac OS\">\n<j2se version=\"1.3+\" />\n</resources>\n");
			
			str5.Append("<application-desc main-class=\"com.cylerix.profamily.ProFamLauncher\">\n");
			str5.Append("<argument>lib/org.jar;1211970296000</argument>\n<argument>lib/sproexplorer.jar;1211970298000</argument>\n");
			str5.Append("<argument>lib/sgpronas.jar;1212027807000</argument>\n<argument>lib/spronasc.jar;1212027808000</argument>\n");
			str5.Append("<argument>lib/sprofamilyc.jar;1211970298000</argument>\n<argument>NOMOREJAR</argument>\n");
			str5.Append("<argument>1099</argument>\n<!-- This app should be the default one to logon. -->\n<argument>proNAS</argument>\n");
			str5.Append("<argument>proNAS</argument>\n<!-- Resource ID -->\n<argument>title_bar.jpg</argument>\n<!-- Title bar file name -->\n");
			str5.Append("<argument>0xE3F7E1</argument>\n<!-- Light Color -->\n<argument>0x2E8B57</argument>\n<!-- Base Color -->\n");
			str5.Append("<argument>0x043502</argument>\n<!-- Dark Color -->\n<argument>cylerix</argument>\n<!-- Logo -->\n</application-desc>\n");
			
			str6.Append("</jnlp>\n");
			
			// Sections are written in order, each followed by a newline; the returned name is what
			// runConnToNAS passes to Process.Start.
			StreamWriter srjnlp = fa.CreateText();
			srjnlp.WriteLine(str1);
			srjnlp.WriteLine(str2);
			srjnlp.WriteLine(str3);
			srjnlp.WriteLine(str4);
			srjnlp.WriteLine(str5);
			srjnlp.WriteLine(str6);
			srjnlp.Close();
			return launchJNLP;
		}
		
		private void rescan_net(){
		}
	}
}
