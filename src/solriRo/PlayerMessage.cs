/*
 * Defines named message identifiers grouped by area: play prompts, clearing the queue, browsing,
 * presets and services, each with its own empty-list and error cases.
 */
namespace solriRo
{
    /// <summary>
    /// No values are given, so members number from zero in declaration order; inserting or
    /// reordering members shifts every later member's numeric value.
    /// </summary>
    internal enum PlayerMessage
    {
        HoldToPlayAll,      
        HoldForMore,         
        Loading,     
        HomeMenu,      
        Presets,       
        PlayQueue,         
        PlayFunctions,    
        PlayClear,      
        PlayClearDescription,  
        PlayClearWarning,     
        PlayClearCancel,     
        PlayClearConfirm, 
        PlayNoItems,        
        BrowseTimeout,      
        BrowseNoItems,    
        BrowseError,        
        PresetsNoItems,     
        PresetsError,     
        ServicesNoItems,    
        ServicesError 
    }
}
