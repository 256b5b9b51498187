/*
 * Enumerations for vertical text alignment, background mode and slide kind.
 */
namespace Lanrotor.Domain;

public enum ContentVerticalAlignment { Top, Center, Bottom }
public enum BackgroundMode { Color, Image, Black }
public enum SlideKind { Cover, Content, Image }
