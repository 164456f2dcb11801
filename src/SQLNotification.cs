/*
 * Declares a parameterless void delegate type for notification callbacks.
 */
namespace PridaRen;
public delegate void SQLNotification();
