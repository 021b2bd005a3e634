// The stages and rolled traits of peds that react to a threat or to a body.
public enum TemperamentType { Coward, Cool, Quickdraw }

public enum ReactionType { Handsup, Cower }

public enum HandsUpStageType { Initial, HandsUp, Cool, Released }

public enum ActionTypeAfterRelease { HandsUpStill, Cower, Flee }

public enum BodyReactionStageType { None, RunningToBody, PerformingAction }
