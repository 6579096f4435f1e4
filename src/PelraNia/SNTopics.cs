/*
 * Collects event topic names as string constants, grouped under comments that name the processing
 * source raising them. Each value is spelled exactly like its constant's name, so nameof on a
 * constant yields the same text. Because they are const, the values are copied into each caller
 * when it is compiled. A changed string therefore only takes effect in code rebuilt against it.
 */
namespace PelraNia {
    /// <summary>
    /// Events topics constants
    /// </summary>
    public static class SNTopics {
        // Berlio
        public const string BerlioReturnCheck = "BerlioReturnCheck";
        /// <summary>
        /// Every topic in this group carries the Berlio prefix, which keeps its value apart from
        /// the unprefixed topics in the other groups.
        /// </summary>
        public const string BerlioSaleCheck = "BerlioSaleCheck";
        public const string BerlioCashInOut = "BerlioCashInOut";
        public const string BerlioLNRCheck = "BerlioLNRCheck";
        public const string BerlioZReport = "BerlioZReport";
        public const string BerlioVRCheck = "BerlioVRCheck";
        public const string BerlioDeleteGoods = "BerlioDeleteGoods";
        public const string BerlioTOCheck = "BerlioTOCheck";
        public const string BerlioChangeQuantity = "BerlioChangeQuantity";
        public const string BerlioCancelCheck = "BerlioCancelCheck";
        public const string BerlioXReport = "BerlioXReport";
        
        // Pass
        public const string Pass = "Pass";
        
        // PlateRecognition
        public const string PlateNotIdentified = "PlateNotIdentified";
        /// <summary>
        /// PlateInList, PlateDetected and PlateNotIdentified are three separate values, so a
        /// detected plate and a listed plate are reported under different topics.
        /// </summary>
        public const string PlateInList = "PlateInList";
        public const string PlateDetected = "PlateDetected";
        public const string MotionWithoutPlate = "MotionWithoutPlate";
        
        // BrokenGlassProcessing
        public const string BreakingGlass = "BreakingGlass";
        /// <summary>
        /// These topics carry no group prefix, so their values are plain words such as Scream or
        /// Gunshot.
        /// </summary>
        public const string LoudSound = "LoudSound";
        public const string Scream = "Scream";
        public const string Gunshot = "Gunshot";
        
        // MotionProcessing
        public const string MovingObject = "MovingObject";
        /// <summary>
        /// MovingObject and MotionAlarm are separate strings in the same group, not two spellings
        /// of one topic.
        /// </summary>
        public const string CameraObstructed = "CameraObstructed";
        public const string MotionAlarm = "MotionAlarm";

        // FaceRecognition
        public const string FaceNotIdentified = "FaceNotIdentified";
        /// <summary>
        /// Face topics come in opposite pairs, such as FaceMatched and FaceNotMatched or
        /// FaceDetected and FaceNotDetected, and each member of a pair is its own distinct string.
        /// </summary>
        public const string FaceNotDetected = "FaceNotDetected";
        public const string FaceRecognized = "FaceRecognized";
        public const string FacelessMotion = "FacelessMotion";
        public const string FaceInList = "FaceInList";
        public const string FaceDetected = "FaceDetected";
        public const string FaceMatched = "FaceMatched";
        public const string FaceNotMatched = "FaceNotMatched";
        
        // ObjectProcessing
        public const string AbandonedItem = "AbandonedItem";
        /// <summary>
        /// Each alarm topic in this group ends in Alarm, in the same style as MotionAlarm in the
        /// motion group.
        /// </summary>
        public const string ObjectInside = "ObjectInside";
        public const string Loitering = "Loitering";
        public const string LineCrossed = "LineCrossed";
        public const string FightAlarm = "FightAlarm";
        public const string FireAlarm = "FireAlarm";
        public const string SmokeAlarm = "SmokeAlarm";
        public const string CrowdAlarm = "CrowdAlarm";
        public const string CashDeskAlarm = "CashDeskAlarm";
        
        /// <summary>
        /// These storage, image-quality and custom topics follow the object group without a heading
        /// of their own.
        /// </summary>
        public const string StorageNotAvailable = "StorageNotAvailable";
        public const string Custom = "Custom";
        public const string CameraShifted = "CameraShifted";
        public const string ImageTooBright = "ImageTooBright";
        public const string ImageTooBlurry = "ImageTooBlurry";
        public const string ImageTooDark = "ImageTooDark";
        public const string NetpingActivated = "NetpingActivated";
        
        // PacsAlarmDevice
        public const string PacsAPHoldDown = "PacsAPHoldDown";
        /// <summary>
        /// PacsPass is a different value from the bare Pass topic and from BolidPass, so the three
        /// passes never collide.
        /// </summary>
        public const string PacsAPConnected = "PacsAPConnected";
        public const string PacsAccessDeniedNotAllowPass = "PacsAccessDeniedNotAllowPass";
        public const string PacsPassAllowedByButton = "PacsPassAllowedByButton";
        public const string PacsPassInUnlockedMode = "PacsPassInUnlockedMode";
        public const string PacsAccessDeniedForbiddenAP = "PacsAccessDeniedForbiddenAP";
        public const string PacsAccessAllowed = "PacsAccessAllowed";
        public const string PacsAccessDeniedUnknownAO = "PacsAccessDeniedUnknownAO";
        public const string PacsPass = "PacsPass";
        public const string PacsAPModeChanged = "PacsAPModeChanged";
        public const string PacsInbreak = "PacsInbreak";
        public const string PacsAccessDenied = "PacsAccessDenied";
        public const string PacsAccessDeniedForbiddenTime = "PacsAccessDeniedForbiddenTime";
        public const string PacsAPNotConnected = "PacsAPNotConnected";
        /// <summary>
        /// The Bolid topics sit under this group's heading but use their own prefix, so
        /// BolidAccessDenied and PacsAccessDenied are different values.
        /// </summary>
        public const string BolidAccessDenied = "BolidAccessDenied";
        public const string BolidEnableRelay = "BolidEnableRelay";
        public const string BolidAccessGranted = "BolidAccessGranted";
        public const string BolidDisableRelay = "BolidDisableRelay";
        public const string BolidCodeBruteForce = "BolidCodeBruteForce";
        public const string BolidPass = "BolidPass";

        // CheckProcessing
        public const string SignalLoss = "SignalLoss";
        /// <summary>
        /// FrameRateTooLow and SignalLoss form the last group, separate from the image-quality
        /// topics listed earlier.
        /// </summary>
        public const string FrameRateTooLow = "FrameRateTooLow";
    }
}
