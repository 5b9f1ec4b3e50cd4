/*
 * Builds a registry of levels from a LevelDatabase on Awake, keyed by level name without regard to
 * case. It pairs registered levels with cinematics and picks the current level by matching the
 * active scene against the prefixed scene ids. The synchronous load methods resolve a LevelInfo
 * and end in the private LoadLevel, which sends ordinary levels through the loading scene, keeps
 * the real destination in targetLevel and sets isLoadingLevel. That flag makes LoadLevel refuse
 * further loads until UpdateAsyncLoadLevel clears it at its end. That coroutine holds scene
 * activation back until the load is nearly done, activation is allowed and no cinematic is
 * playing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Languages;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

namespace Elnevel.Levels
{
	public class LevelManager : MonoBehaviour
	{
		#region Public Fields + Properties

		public static OnLevelLoaded OnLevelLoaded;
		
		[Header("Databases")]
		[SerializeField]
		private LevelDatabase levelDatabase;
		[SerializeField]
		private LevelCinematicDatabase cinematicDatabase;

		/// <summary>
		/// Scene ids are the level name with this prefix, so a registered name Foo loads scene
		/// Level_Foo, while a dev level loads DevLevel_Foo.
		/// </summary>
		private const string levelPrefix = "Level_";
		private const string devLevelPrefix = "DevLevel_";
		/// <summary>
		/// GetCurrentLevelLocalizedName upper-cases the formatted key, so level Foo looks up
		/// LEVEL_FOO.
		/// </summary>
		private const string levelFormat = "LEVEL_{0}";
		
		/// <summary>
		/// While false, UpdateAsyncLoadLevel leaves a fully loaded scene waiting instead of
		/// activating it.
		/// </summary>
		public bool AllowLevelActivation { get { return allowLevelActivation; } set { allowLevelActivation = value; } }
		public bool IsLoadingLevel { get { return isLoadingLevel; } }
		public bool IsLevelLoaded { get { return levelLoaded; } set { levelLoaded = value; } }
		public int ConnectionIndex { get { return connectionIndex; } }
		public LevelInfo CurrentLevel { get { return currentLevel; } }
		public string CurrentLevelName { get { return currentLevel.levelName; } }
		public string TargetLevelName { get { return targetLevel.levelName; } }
		public string LastLevelName { get { return lastLevel.levelName; } }
		
		#endregion

		#region Private Fields + Properties

		private bool isLoadingLevel;
		private bool levelLoaded;
		private bool allowLevelActivation = true;
		private bool logLevelLoads;
		
		private int connectionIndex;
		
		/// <summary>
		/// These are static, so every LevelManager shares them and they outlive any single
		/// instance; targetLevel is set only when a load is redirected through the loading scene.
		/// </summary>
		private static LevelInfo targetLevel;
		private static LevelInfo currentLevel;
		private static LevelInfo lastLevel;
		private static LevelInfo invalidLevel = new LevelInfo("none", "none", false);

		private System.StringComparison comparer = System.StringComparison.CurrentCultureIgnoreCase;
		private List<LevelInfo> levelList;
		/// <summary>
		/// Keyed by level name with a case-insensitive comparer set in Awake.
		/// </summary>
		private Dictionary<string, LevelInfo> levelDict;
		private Dictionary<string, EntityMarker> markerDict;
		private Dictionary<string, VideoClip> cinematicDict;

		private AsyncOperation asyncLoad;

		private GameStateManager gameStateManager;
		private GameSetup gameSetup;
		private LevelLoader levelLoader;

		private bool isCinematicLoad;
		/// <summary>
		/// The LevelLoader overload of AsyncLoadLevel sets both; waitForCinematicLoad keeps the
		/// load loop running after the scene is done, until the loader's cinematic stops.
		/// </summary>
		private bool waitForCinematicLoad;

		private UIManager UIManager => GameManager.UIManager;
		private SaveLoadManager SaveLoadManager => GameManager.SaveLoadManager;
		private PlayerEntity player => GameManager.Player;
		
		#endregion
		
		#region MonoBehaviour Methods

		private void Awake()
		{
			levelLoaded = true;

			gameSetup = GameManager.GameSetup;
			gameStateManager = GameManager.StateManager;
			
			levelList = new List<LevelInfo>();
			levelDict = new Dictionary<string, LevelInfo>(System.StringComparer.CurrentCultureIgnoreCase);
			markerDict = new Dictionary<string, EntityMarker>();
			cinematicDict = new Dictionary<string, VideoClip>();

			if (levelDatabase)
			{
				// The title level name comes from saved progress in settings, with a fixed
				// fallback when none is stored; LoadLevel compares names against it to enter the
				// Title state.
				if (GameManager.SettingsManager.MyGameProgress == null)
					levelDatabase.titleLevel = "Title_Fishery";
				else
					levelDatabase.titleLevel = GameManager.SettingsManager.MyGameProgress;
				
				// Registration order (loading level, title levels, main levels, then dev levels
				// when enabled) becomes levelList order, which GetLevelNames and the active-scene
				// match below follow.
				AddLevel(levelDatabase.loadingLevel, false);
				
				foreach(string levelID in levelDatabase.titleLevels)
					AddLevel(levelID, false);

				foreach (string levelID in levelDatabase.mainLevels)
					AddLevel(levelID, false);

				if (levelDatabase.includeDevLevels)
				{
					foreach (string levelID in levelDatabase.devLevels)
						AddLevel(levelID, true);
				}
			}

			if (cinematicDatabase)
			{
				foreach (var pair in cinematicDatabase.levelCinematicPairs)
				{
					// Only cinematics for registered levels are kept; cinematicDict is
					// case-sensitive, and Add throws if two pairs name the same level.
					if(IsValidLevel(pair.level))
						cinematicDict.Add(pair.level, pair.cinematic);
				}
			}

			// Compares the active scene name exactly with each prefixed levelId and takes the
			// first match; with no match, currentLevel keeps its existing static value.
			string activeScene = SceneManager.GetActiveScene().name;

			if (activeScene != string.Empty)
			{
				for (int i = 0; i < levelList.Count; i++)
				{
					if (activeScene == levelList[i].levelId)
					{
						currentLevel = levelList[i];
						return;
					}
				}
			}
		}

		#endregion

		#region Public Methods

		private void AddLevel(string name, bool isDevLevel)
		{
			string id;

			if (isDevLevel)
				id = devLevelPrefix + name;
			else
				id = levelPrefix + name;

			LevelInfo levelInfo = new LevelInfo
			{
				levelName = name,
				levelId = id,
				devLevel = isDevLevel
			};
			
			// The indexer overwrites a duplicate name in levelDict, but levelList still gains a
			// second entry, so the list can be longer than the dictionary.
			levelDict[name] = levelInfo;
			levelList.Add(levelInfo);
		}

		public bool TryGetLevelInfo(string name, out LevelInfo levelInfo)
		{
			if (levelDict.TryGetValue(name, out levelInfo))
				return true;

			levelInfo = invalidLevel;
			return false;
		}

		public bool TryGetLevelCinematic(string name, out VideoClip cinematic)
		{
			cinematic = null;
			
			if (cinematicDict.TryGetValue(name, out cinematic))
				return true;
			
			return false;
		}

		/// <summary>
		/// Will return true if a level has no active persistent data.
		/// </summary>
		public bool IsFirstLevelLoad(string name)
			=> !SaveLoadManager.HasPersistentLevelData(name);

		public bool IsValidLevel(string level)
			=> levelDict.ContainsKey(level);

		/// <summary>
		/// Returns the registered spelling, so input foo yields Foo when Foo was registered; on a
		/// miss levelName is empty.
		/// </summary>
		public bool TryGetLevelName(string input, out string levelName)
		{
			if (levelDict.TryGetValue(input, out LevelInfo levelInfo))
			{
				levelName = levelInfo.levelName;
				return true;
			}

			levelName = string.Empty;
			return false;
		}
		
		public string[] GetLevelNames()
		{
			if (levelList.Count > 0)
			{
				string[] levelNames = new string[levelList.Count];
				for (int i = 0; i < levelList.Count; i++)
					levelNames[i] = levelList[i].levelName;

				return levelNames;
			}
			
			return new string[0];
		}

		public string GetCurrentLevelLocalizedName()
		{
			// Falls back to the unlocalized level name when the language manager has no entry for
			// the key.
			if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Areas, string.Format(levelFormat, currentLevel.levelName).ToUpper(), out string name))
				return name;
			
			return currentLevel.levelName;
		}

		/// <summary>
		/// In developer mode the next start is forced to developer startup with a fade; otherwise
		/// the last start method and transition repeat. The current level then goes through the
		/// usual routing in LoadLevel.
		/// </summary>
		public void ReloadLevel()
		{
			if(GameManager.StateManager.DeveloperMode)
			{
				GameStartBehaviour.NextStartMethod = GameStartupMethods.Developer;
				GameStartBehaviour.NextTransition = LevelTransitionType.Fade;
			}
			else
			{
				GameStartBehaviour.NextStartMethod = GameStartBehaviour.LastStartMethod;
				GameStartBehaviour.NextTransition = GameStartBehaviour.LastTransition;
			}

			LoadLevel(currentLevel);
		}

		public void LoadTitleLevel()
		{
			LoadLevel(GameManager.SettingsManager.MyGameProgress);
		}

		public void SetLoadingScreen()
		{
			// The loading level matches neither the title branch nor the redirect branch, so it
			// loads directly in the Wait state.
			LoadLevel(levelDatabase.loadingLevel);
		}
		
		public void LoadLevel(int index)
		{
			if (levelDatabase.TryGetLevelName(index, out string levelName))
				LoadLevel(levelName);
		}
		
		/// <summary>
		/// Loads the level by the level name.
		/// </summary>
		public void LoadLevel(string levelName)
		{
 			if (levelName == null)
			{
				return;
			}
			
			if(levelDict.TryGetValue(levelName, out LevelInfo levelInfo))
				LoadLevel(levelInfo);
		}
		
		public void LoadLevel(string levelName, int connectionIndex)
		{
			// This is stored before the lookup, so it changes even when levelName is not
			// registered.
			this.connectionIndex = connectionIndex;
			LoadLevel(levelName);
		}

		private void LoadLevel(LevelInfo levelInfo)
		{
			// A redirected load sets isLoadingLevel, and it stays set until UpdateAsyncLoadLevel
			// clears it.
			if (isLoadingLevel)
			{
				Console.Log($"Cannot not load '{levelInfo.levelName}'. A level is already being currently loaded.");
				return;
			}

			if(string.IsNullOrEmpty(levelInfo.levelId))
			{
				Console.Log("Cannot load an empty id.");
				return;
			}

			string loadLevelID = levelInfo.levelId;

			// If this is the title screen
			if (levelInfo.levelName == levelDatabase.titleLevel)
			{
				// A title load enters the Title state and makes the title menu the next start
				// method; the title scene itself is loaded directly.
				gameStateManager.SetState(GameStates.Title);
				GameStartBehaviour.NextStartMethod = GameStartupMethods.TitleMenu;
			}
			// Is this not the loading screen or a dev level. 
			else if (levelInfo.levelName != levelDatabase.loadingLevel && !levelInfo.devLevel && levelDict.TryGetValue(levelDatabase.loadingLevel, out LevelInfo loadingLevel))
			{
				// The loading scene is loaded instead, and the real destination waits in
				// targetLevel; this branch needs the loading level to be registered.
				targetLevel = levelInfo;
				loadLevelID = loadingLevel.levelId;
		
				isLoadingLevel = true;
				gameStateManager.SetState(GameStates.Loading);
			}
			else
			{
				// The loading level, dev levels, and any level when no loading level is registered
				// all load directly.
				gameStateManager.SetState(GameStates.Wait);
			}
			
			// currentLevel becomes the requested level even when the scene actually loaded is the
			// loading scene.
			lastLevel = currentLevel;
			currentLevel = levelInfo;
			
			GameManager.Instance.OnSceneClear();
			SceneManager.LoadScene(loadLevelID, LoadSceneMode.Single);
		}

		private void LoadLevelTransition(LevelInfo levelInfo)
		{
			if (levelDict.TryGetValue(levelDatabase.LoadTransitionLevel, out LevelInfo level))
				targetLevel = levelInfo;
		}

		public void AsyncLoadLevel(string levelName)
		{
			// Unknown names are ignored; this path does not check isLoadingLevel.
			if(levelDict.TryGetValue(levelName, out LevelInfo levelInfo))
				StartCoroutine(UpdateAsyncLoadLevel(levelInfo));
		}

		public void AsyncLoadLevel(string levelName, LevelLoader loader)
		{
			levelLoader = loader;
			isCinematicLoad = true;
			waitForCinematicLoad = true;
			AsyncLoadLevel(levelName);
		}
		
		private IEnumerator UpdateAsyncLoadLevel(LevelInfo levelInfo)
		{
			asyncLoad = SceneManager.LoadSceneAsync(levelInfo.levelId, LoadSceneMode.Single);
			// Unity keeps progress at 0.9 and does not finish while allowSceneActivation is false,
			// which is why the loop tests for 0.9.
			asyncLoad.allowSceneActivation = false;

			while(!asyncLoad.isDone || waitForCinematicLoad)
			{
				bool isPlayingCinematic = false;

				if(isCinematicLoad)
					isPlayingCinematic = levelLoader.IsPlayingCinematic;
				
				if (asyncLoad.progress >= 0.9f && allowLevelActivation)
				{
					// The allowSceneActivation check lets this block run only once, so
					// currentLevel and the transition effect are not applied again on later
					// frames.
					if (!isPlayingCinematic && !asyncLoad.allowSceneActivation)
					{
						currentLevel = levelInfo;
						
						asyncLoad.allowSceneActivation = true;

						// The transition overlay is put fully in place instantly, with time 0, as
						// the scene activates; other transition types do nothing here.
						switch(GameStartBehaviour.NextTransition)
						{
							case LevelTransitionType.Fade:
								UIManager.FadeFX.FadeToBlack(0f);
								break;
								
							case LevelTransitionType.Mirror:
								UIManager.MirrorFX.FadeIn(0f);
								break;
						}

						if(logLevelLoads)
							Console.Log($"Level '{levelInfo.levelName}' has successfully been loaded.");
					}
					
					// Once activation is allowed, the wait follows the cinematic; when the
					// cinematic stops, the loop ends as soon as the scene is done.
					waitForCinematicLoad = isPlayingCinematic;
				}

				yield return null;
			}
			
			// Wait for a frame so that Awake methods could execute 
			yield return new WaitForEndOfFrame();

			// Clearing the flag here lets LoadLevel accept new loads; the cinematic loader state
			// is reset for the next async load.
			isLoadingLevel = false;
			levelLoader = null;
			isCinematicLoad = false;
		}
		
		#endregion
	}
}
