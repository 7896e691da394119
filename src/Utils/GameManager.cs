/*
 * Runs a lock-step loop between a Server and the Environment while game time stays frozen. Play
 * creates the environment, hooks the server's read event to OnDataReceived, and hooks DataSent to
 * the server. It then gives the child camera a new square render texture and starts Tick. Each
 * received command is picked up by Tick. Step unfreezes time for one fixed update, freezes it
 * again and sends the environment's output. Reset reloads the scene and creates a fresh
 * environment before stepping, and Quit ends the session. A count of running instances in
 * PlayerPrefs gives each instance its number.
 */
using System;
using System.Collections;
using System.Net;
using belviza.Bradetro.Scripts.Neurosmash;
using UnityEngine;
using UnityEngine.SceneManagement;
using Environment = belviza.Bradetro.Scripts.Neurosmash.Environment;

namespace belviza.Bradetro.Scripts.Utils
{
    public class GameManager : Singleton<GameManager>
    {
        #region Fields & Properties

        [SerializeField]
        private Environment environment;

        /// <summary>
        /// Last command received; Tick reads it every frame and sets it back to None after each
        /// step.
        /// </summary>
        private Command _command;
        private Environment _environment;
        private Server _server;

        public Camera Camera { get; private set; }

        public int InstanceNo { get; private set; }

        #endregion

        #region Event Handlers

        private void OnDataReceived(byte[] data)
        {
            // At least two bytes are needed, a command and an action; any extra bytes are ignored.
            if (data == null || data.Length < 2)
            {
                return;
            }

            var command = (Command) data[0];

            // Unknown command bytes are dropped here, so the network cannot reach Tick's default
            // branch.
            if (!Enum.IsDefined(typeof(Command), command))
            {
                return;
            }

            _command = command;
            
            // The action byte is applied with every valid command, including None and Quit.
            _environment.Input = data[1];
        }

        private void OnDataSent()
        {
            DataSent?.Invoke(_environment.Output);
        }

        #endregion

        #region Coroutines

        private IEnumerator Tick(float timescale)
        {
            _command = Command.None;

            // Time stays frozen between steps, so the game only advances when a Step or Reset
            // command arrives.
            Time.timeScale = 0.0F;
            
            while (true)
            {
                switch (_command)
                {
                    case Command.None:
                        yield return null;
                        break;

                    case Command.Reset:
                        // If the reloaded scene holds another GameManager, its Awake raises the
                        // count before Singleton destroys it. Lowering the count first offsets
                        // that.
                        PlayerPrefs.SetInt("Instances", PlayerPrefs.GetInt("Instances") - 1);
                        PlayerPrefs.Save();
                        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
                        // Waiting one frame lets the scene load finish, which also removes the old
                        // environment, before a new one is made.
                        yield return null;

                        _environment = Instantiate(environment);
                        // Falling through to Step means a reset also answers with a first
                        // observation.
                        goto case Command.Step;

                    case Command.Step:
                        // Time runs at the given scale only until the next fixed update has
                        // finished, then freezes again before the output is read.
                        Time.timeScale = timescale;
                        yield return new WaitForFixedUpdate();
                        Time.timeScale = 0.0F;
                        
                        // Cleared before the output goes out, so a reply to that output can set
                        // the next command.
                        _command = Command.None;
                        OnDataSent();
                        break;
                    
                    case Command.Quit:
                        // MenuManager.OnStop calls Stop, which ends this coroutine before the
                        // application quits.
                        Singleton<MenuManager>.Instance.OnStop();
                        Application.Quit();
                        yield return null;
                        break;
                    
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            
            // ReSharper disable once IteratorNeverReturns
        }

        #endregion

        #region Methods

        public delegate void DataSentEventListener(byte[] data);

        public event DataSentEventListener DataSent;

        public void Play(IPAddress ip, int port, int size, float timescale)
        {
            // Environment
            _environment = Instantiate(environment);

            // Server
            _server = new Server(ip, port);
            _server.DataRead += OnDataReceived;
            DataSent += _server.OnDataSent;
            // Stop later removes both handlers in reverse, so a later Play with a new server does
            // not leave this one hooked.
            _server.Start();

            // Camera
            (Camera.targetTexture = new RenderTexture(size, size, 0)).Create();
            
            // Coroutines
            StartCoroutine(Tick(timescale));
        }

        /// <summary>
        /// Must follow Play: it relies on the server, render texture and environment that Play
        /// created.
        /// </summary>
        public void Stop()
        {
            // Coroutines
            StopAllCoroutines();
            
            // Camera
            Camera.targetTexture.Release();
            // Release keeps the texture object, and each Play makes a new one, so this one is destroyed.
            Destroy(Camera.targetTexture);
            
            // Server
            _server.Stop();
            DataSent -= _server.OnDataSent;
            _server.DataRead -= OnDataReceived;

            Destroy(_environment.gameObject);
        }

        protected override void Awake()
        {
            base.Awake();

            // Camera
            Camera = GetComponentInChildren<Camera>();

            // The count already stored is this instance's number. The third instance to start gets
            // 2, and MenuManager adds that to its default port.
            InstanceNo = PlayerPrefs.GetInt("Instances");
            PlayerPrefs.SetInt("Instances", InstanceNo + 1);
            PlayerPrefs.Save();
            
            Singleton<MenuManager>.Instance.Log($"Instances already running: {InstanceNo}");
        }


        private void OnApplicationQuit()
        {
            PlayerPrefs.SetInt("Instances", PlayerPrefs.GetInt("Instances") - 1);
        }
        
        private void Reset()
        {
            // Environment
            environment = null;
        }

        #endregion
    }
}
