/*
 * Drives the launcher menu. It keeps the IP, port, resolution and time scale as parsed values,
 * checks each edit and saves accepted values to PlayerPrefs. It starts and stops GameManager and
 * shows or hides the camera preview. Start wires every button and field, loads saved or default
 * values and lets command-line flags override them. It then fills the fields, and in batch mode it
 * starts play at once. OnStop is also called by GameManager when a quit command arrives.
 */
using System.Globalization;
using System.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Environment = System.Environment;

namespace belviza.Bradetro.Scripts.Utils
{
    public class MenuManager : Singleton<MenuManager>
    {
        #region Fields & Properties

        [SerializeField]
        private Button draw;

        [SerializeField]
        private Button erase;

        [SerializeField]
        private Button play;

        [SerializeField]
        private Button stop;

        [SerializeField]
        private TMP_InputField console;

        [SerializeField]
        private TMP_InputField ip;

        [SerializeField]
        private TMP_InputField port;

        [SerializeField]
        private TMP_InputField size;

        [SerializeField]
        private TMP_InputField timescale;

        [SerializeField]
        private RawImage render;

        /// <summary>
        /// These parsed values are what Play receives. The text fields only show them, and a
        /// rejected edit restores the field from them.
        /// </summary>
        private IPAddress _ip;
        private int _port;
        private int _size;
        private float _timescale;

        #endregion

        #region Event Handlers

        private void OnDraw()
        {
            // Draw and Erase flip each other, so only the button for the other state can be
            // pressed.
            draw.interactable = false;
            erase.interactable = true;
            
            render.gameObject.SetActive(true);
        }

        private void OnErase()
        {
            draw.interactable = true;
            erase.interactable = false;

            render.gameObject.SetActive(false);
        }

        private void OnPlay()
        {
            // All settings are locked while a session runs, so they keep matching the values
            // passed to Play.
            play.interactable = false;
            stop.interactable = true;

            ip.interactable = false;
            port.interactable = false;
            size.interactable = false;
            timescale.interactable = false;
            
            Singleton<GameManager>.Instance.Play(_ip, _port, _size, _timescale);

            // The preview shows Camera.main's target, which is the texture Play just made only
            // when GameManager's child camera is the main camera.
            if (Camera.main != null)
            {
                render.texture = Camera.main.targetTexture;
            }
            
            // A white tint shows the texture unchanged; OnStop sets a fully transparent tint to
            // hide it.
            render.color = Color.white;
        }

        /// <summary>
        /// GameManager calls this on a quit command; since it calls GameManager.Stop, it expects a
        /// session started by Play.
        /// </summary>
        protected internal void OnStop()
        {
            Singleton<GameManager>.Instance.Stop();
            
            if (Camera.main != null)
            {
                render.texture = null;
            }
            
            render.color = new Color(0.0F, 0.0F, 0.0F, 0.0F);

            play.interactable = true;
            stop.interactable = false;

            ip.interactable = true;
            port.interactable = true;
            size.interactable = true;
            timescale.interactable = true;
        }

        private void OnIp(string value)
        {
            if (IPAddress.TryParse(value, out IPAddress ipAddress))
            {
                _ip = ipAddress;
                ip.text = value;
                PlayerPrefs.SetString("IP", value);
                
                Log($"Ip was set to {_ip}.");
            }
            else
            {
                // On failure, the field shows the last accepted address again, which Start always
                // sets first.
                ip.text = _ip.ToString();
                
                Log($"{value} cannot be set as ip.");
            }
        }

        private void OnPort(string value)
        {
            // Zero and negative values are refused, with no upper limit. A port typed here is
            // saved as typed, and the next launch adds its instance number to the saved value.
            if (int.TryParse(value, out int number) && number > 0)
            {
                _port = number;
                port.text = value;
                PlayerPrefs.SetInt("Port", number);
                
                Log($"Port was set to {_port}.");
            }
            else
            {
                port.text = _port.ToString(CultureInfo.InvariantCulture);
                
                Log($"{value} cannot be set as port.");
            }
        }

        private void OnSize(string value)
        {
            // Accepted values become both the width and the height of the square render texture at
            // the next Play.
            if (int.TryParse(value, out int number) && number > 0)
            {
                _size = number;
                size.text = value;
                PlayerPrefs.SetInt("Resolution", number);
                
                Log($"Resolution was set to {_size}.");
            }
            else
            {
                size.text = _size.ToString(CultureInfo.InvariantCulture);
                
                Log($"{value} cannot be set as resolution.");
            }
        }

        private void OnTimescale(string value)
        {
            // Zero is refused: no fixed update runs at time scale zero, so a Step would never end.
            if (float.TryParse(value, out float number) && number > 0.0F)
            {
                _timescale = number;
                timescale.text = value;
                PlayerPrefs.SetFloat("Timescale", number);
                
                Log($"Timescale was set to {_timescale}.");
            }
            else
            {
                timescale.text = _timescale.ToString(CultureInfo.InvariantCulture);
                
                Log($"{value} cannot be set as timescale.");
            }
        }
        
        #endregion

        #region Methods

        public void Log(string text)
        {
            // Replaces the console text rather than appending, so only the latest message is
            // visible.
            console.text = text;
        }
        
        private void Reset()
        {
            // Buttons
            draw = erase = play = stop = null;

            // Fields
            console = ip = port = size = timescale = null;

            // Raw Image
            render = null;
        }

        private void Start()
        {
            // Buttons
            draw.onClick.AddListener(OnDraw);
            erase.onClick.AddListener(OnErase);
            play.onClick.AddListener(OnPlay);
            stop.onClick.AddListener(OnStop);

            // Fields
            ip.onEndEdit.AddListener(OnIp);
            port.onEndEdit.AddListener(OnPort);
            size.onEndEdit.AddListener(OnSize);
            timescale.onEndEdit.AddListener(OnTimescale);

            // Default Launch Values
            string host = PlayerPrefs.GetString("IP", "127.0.0.1");
            // Adding the instance number gives each instance on one machine its own default port:
            // 13000, 13001 and so on.
            int launchPort = PlayerPrefs.GetInt("Port", 13000) + Singleton<GameManager>.Instance.InstanceNo;
            int launchResolution = PlayerPrefs.GetInt("Resolution", 768);
            float launchTimescale = PlayerPrefs.GetFloat("Timescale", 0.02F);

            // Parameter Parsing
            string[] arguments = Environment.GetCommandLineArgs();
            // Index 0 is the executable path. Each flag takes the next argument as its value,
            // unknown arguments are ignored, and a later flag overrides an earlier one.
            for (var i = 1; i < arguments.Length; ++i)
            {
                switch (arguments[i])
                {
                    case "-I":
                    case "--ip":
                        ++i;
                        host = arguments[i];
                        break;
                    
                    case "-P":
                    case "--port":
                        ++i;
                        // Replaces the offset port entirely, so a port from the command line is
                        // not shifted by the instance number.
                        launchPort = int.Parse(arguments[i], CultureInfo.InvariantCulture);
                        break;
                    
                    case "-R":
                    case "--resolution":
                        ++i;
                        launchResolution = int.Parse(arguments[i], CultureInfo.InvariantCulture);
                        break;
                    
                    case "-T":
                    case "--timescale":
                        ++i;
                        float number = float.Parse(arguments[i], CultureInfo.InvariantCulture);
                        // Refused as at the menu, so the saved or default value stays.
                        if (number > 0.0F)
                        {
                            launchTimescale = number;
                        }

                        break;
                }
            }
            
            // Set Values
            {
                // IP
                _ip = IPAddress.Parse(host);
                // Launch values are written to the fields directly, not through the edit handlers,
                // so flags from the command line are not saved to PlayerPrefs.
                ip.text = host;
                
                // Port
                _port = launchPort;
                port.text = _port.ToString(CultureInfo.InvariantCulture);
                
                // Resolution
                _size = launchResolution;
                size.text = launchResolution.ToString(CultureInfo.InvariantCulture);
                
                // Timescale
                _timescale = launchTimescale;
                timescale.text = launchTimescale.ToString(CultureInfo.InvariantCulture);
            }

            Log($"IP: {ip.text}, Port: {port.text}, TimeScale: {timescale.text}, Resolution: {size.text}");

            // Auto launch if batchmode is used
            if (Application.isBatchMode)
            {
                // Batch mode has no user to press Play, so the session starts with the launch
                // values.
                OnPlay();
            }
        }

        #endregion
    }
}
