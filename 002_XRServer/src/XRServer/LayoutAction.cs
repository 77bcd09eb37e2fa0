/*
 * Names the kinds of layout change, with implicit values from 0 for ToggleTableView to 26 for
 * AddSliceComponent.
 */
namespace XRServer
{
	public enum LayoutAction
	{
		ToggleTableView,
		AddComponent,
		RemoveComponent,
		TransformComponent,
		AddSceneryComponent,
		LockComponent,
		UnlockComponent,
		AddSubComponent,
		TransformComponentContainer,
		AutoDimension,
		MissingComponentBounds,
		UngroupComponent,
		UngroupComponentUndo,
		AddPoseableComponent,
		ChangePoseablePose,
		ChecklistLoad,
		ChecklistStepChange,
		ChecklistStepModify,
		GroupingComponent,
		SealerGunLine,
		EraseSealerLines,
		LayoutSaveInfo,
		EraseSealerLine,
		AddPointCloud,
		RemovePointCloud,
		SetCintooProject,
		/// <summary>
		/// Add new members after this one, because inserting earlier shifts the value of every
		/// later member.
		/// </summary>
		AddSliceComponent
	}
}
